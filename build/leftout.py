#!/usr/bin/env python3
"""Brings into the build every first-commit file that compiles, and leaves out the rest.

Starts from every file that the parts' globs (build/Server/parts/*.props) name, and leaves out
each file that has a compile error (build/CompileCheck reports them all at once, method bodies
included); repeats until none has, then builds and repeats the same until the build is green.
The files left out are written into the left-out section of their part's props file, and
listed in build/left-out.txt, which README's "Left out of the build" points to.

    python3 build/leftout.py            # from the project root
"""
import json, os, re, subprocess, sys, tempfile

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
PROJ = os.path.join(ROOT, "build", "Server", "Server.csproj")
PARTS = os.path.join(ROOT, "build", "Server", "parts")
BEGIN, END = "<!-- left-out:begin", "<!-- left-out:end -->"
ERROR = re.compile(r"^\s*(.+?\.cs)\(\d+,\d+\): error (CS\d+)", re.M)
TESTS = os.path.join(ROOT, "tests", "Server.Tests", "Server.Tests.csproj")
CHECK = os.path.join(ROOT, "build", "CompileCheck")
LOADER = "src/Codice/CM/Loader/LoaderApp.cs"


def write_sections(left_by_part):
    # A file that a part adds without Part metadata is left out from the csproj's own section,
    # which comes after all the parts.
    targets = [(n[:-6], os.path.join(PARTS, n)) for n in sorted(os.listdir(PARTS))
               if n.endswith(".props")] + [("", PROJ)]
    for part, path in targets:
        text = open(path).read()
        head, rest = text.split(BEGIN, 1)
        first_line, rest = rest.split("\n", 1)
        tail = rest.split(END, 1)[1]
        body = ""
        files = sorted(left_by_part.get(part, ()))
        if files:
            body = "  <ItemGroup Condition=\"'$(FullBuild)' != 'true'\">\n" + "".join(
                '    <Compile Remove="$(Top)%s" />\n' % f for f in files) + "  </ItemGroup>\n"
        if part == "Start" and LOADER in files:
            body += "  <PropertyGroup Condition=\"'$(FullBuild)' != 'true'\">\n    <OutputType>Library</OutputType>\n  </PropertyGroup>\n"
        open(path, "w").write(head + BEGIN + first_line + "\n" + body + "  " + END + tail)


def evaluate():
    out = subprocess.run(["dotnet", "msbuild", PROJ, "-t:ResolveAssemblyReferences",
                          "-getItem:Compile", "-getItem:ReferencePath",
                          "-getProperty:DefineConstants"],
                         capture_output=True, text=True, cwd=ROOT).stdout
    data = json.loads(out)
    parts = {os.path.relpath(i["FullPath"], ROOT): i.get("Part", "")
             for i in data["Items"]["Compile"]}
    references = [i["FullPath"] for i in data["Items"]["ReferencePath"]]
    return parts, references, data["Properties"]["DefineConstants"]


def check(files, references, symbols):
    """Every error of the files at once, method bodies included (build/CompileCheck)."""
    tmp = tempfile.mkdtemp()
    refs, srcs = os.path.join(tmp, "refs"), os.path.join(tmp, "files")
    open(refs, "w").write("\n".join(references))
    open(srcs, "w").write("\n".join(os.path.join(ROOT, f) for f in files))
    out = subprocess.run(["dotnet", "run", "--project", CHECK, "-v", "q", "--", refs, srcs,
                          symbols], capture_output=True, text=True, cwd=ROOT).stdout
    errors = {}
    for m in ERROR.finditer(out):
        f = os.path.relpath(os.path.abspath(m.group(1)), ROOT)
        errors.setdefault(f, set()).add(m.group(2))
    return errors


def write_test_section(files):
    text = open(TESTS).read()
    head, rest = text.split(BEGIN, 1)
    first_line, rest = rest.split("\n", 1)
    tail = rest.split(END, 1)[1]
    body = ""
    if files:
        body = "  <ItemGroup>\n" + "".join(
            '    <Compile Remove="%s" />\n' % os.path.relpath(os.path.join(ROOT, f),
                                                             os.path.dirname(TESTS))
            for f in sorted(files)) + "  </ItemGroup>\n"
    open(TESTS, "w").write(head + BEGIN + first_line + "\n" + body + "  " + END + tail)


def build(project=PROJ):
    r = subprocess.run(["dotnet", "build", project, "--no-restore", "-v", "q", "-clp:NoSummary",
                        "-p:TreatWarningsAsErrors=false"],
                       capture_output=True, text=True, cwd=ROOT)
    errors = {}
    for m in ERROR.finditer(r.stdout):
        f = os.path.relpath(os.path.abspath(m.group(1)), ROOT)
        errors.setdefault(f, set()).add(m.group(2))
    return r.returncode, errors, r.stdout


NOT_GLOBBED = [
    (r"\.\d\.cs$", "a twin of X.cs (or a piece of it): the build compiles one copy, the fullest"),
    (r"^006_PlasticPipe5/src/PlasticPipe/", "older copy of a protocol message that the build holds at the same path under src/"),
    (r"^src/PlasticPipe5/Codice/Nunit/", "older test helpers, not part of the program"),
    (r"^src/PlasticPipe5/", "older copy in PlasticPipe5.* namespaces of classes that the build holds, at the same path or in files of their own"),
    (r"^(001_Codice/src/PolarionPlug/|src/PolarionPlug/ProjectApi/ProjectApi\.cs$)", "older copy of the polarion plug that build/PolarionPlug compiles"),
    (r"^00[2457]_\w+/src/", "copy of a file that the build holds at its namespace's place under src/"),
    (r"^src/PolarionPlug/Program\.cs$", "the polarion plug program's start (not a first-commit file): build/PolarionPlug builds it, not the server"),
]


P5 = "src/PlasticPipe5/"
MSG = P5 + "PlasticPipe/PlasticProtocol/Messages/"
# 006 files that hold a class no compiled file declares, with what keeps each out.
OLDER_COPIES = {
    P5 + "Codice/CM/Common/Serialization/CryptoDataHandler.cs": "nothing calls it; the build holds the newer CryptoDataHandler at the same path, over IDataDecryptor/IDataEncryptor, with no CypheredDataInfo",
    P5 + "Codice/CM/Common/Serialization/DifferenceArray.cs": "nothing calls it; older protocol: SerializedObjectManager.SerializeDifference/DeserializeDifference now take the revision guid and hash options, and the SEID cache is a Dictionary<SEID, short>, not a Hashtable (SerializeMergeResult.SerializeDifferenceList does this work)",
    P5 + "Codice/CM/Common/Serialization/MovedReferencesBuilder.cs": "nothing calls it; the build holds the newer MovedReferencesBuilder at the same path, which pairs ChangedNodes and has no IMovedNode",
    P5 + "Codice/CM/Common/Serialization/SerializedMergeSource.cs": "nothing calls it; older protocol: MergeSource.wkChanges is a ChangedNode now, not a SerializedTreeChangedNode, and SerializedObjectManager has no SerializeRepositoryInfo/DeserializeRepositoryInfo nor PlasticBinaryWriter a WriteUint",
    P5 + "Codice/CM/Common/Serialization/SerializedRevisionMerges.cs": "nothing calls it; older copy of SerializeRevisionMerges, which the build compiles; it reads links with a SerializedObjectManager.DeserializeRepObjectInfo(reader) that returns the object, which no compiled file declares",
    P5 + "Codice/CM/Common/WorkspaceRevisionInfo.cs": "nothing calls it; built from the older WorkspaceTreeNode, which stays out, and the build's WorkspaceTreeNode (Codice.Client.Commands.WkTree) has no Timestamp",
    P5 + "Codice/CM/Common/WorkspaceTreeNode.cs": "nothing calls it; older copy of WorkspaceTreeNode, which the build holds in Codice.Client.Commands.WkTree; in Codice.CM.Common it makes WorkspaceTreeNode ambiguous in UpdateProgress.cs",
    P5 + "Codice/CM/Server/TreeChangedNode.cs": "nothing calls it; its ServerTreeNodeCreator is an older copy of the one the build holds in ServerTreeNodeCreator.cs, and TreeMovedNode implements MovedReferencesBuilder.IMovedNode, which the build's MovedReferencesBuilder has not",
    P5 + "PlasticPipe/Client/InvokeMethodRetry.cs": "older copy of InvokeMethodRetry, which the build holds in InvokeMethodWithRetry.cs (its MethodRetryType is RetryType there); it takes .NET Remoting's IMethodMessage, which .NET lacks",
    P5 + "Codice/CM/Common/Serialization/IDataPacketDecryptor.cs": "nothing calls it but the older CryptoDataHandler and DataPacket, which stay out; an older form of the build's IDataDecryptor",
    P5 + "Codice/CM/Common/Serialization/IDataPacketEncryptor.cs": "nothing calls it but the older CryptoDataHandler and DataPacket, which stay out; an older form of the build's IDataEncryptor",
    P5 + "Codice/CM/Common/Serialization/Replication/ReplicationSourceSerializer.cs": "nothing calls it; older copy, under another name, of the build's ReplicationSourceInfoSerializer, which the build compiles (the same methods, repository ids as long)",
    "src/PlasticPipe/PlasticProtocol/Messages/MergeLinkArrayResponseMessage.cs": "nothing calls it; older copy, under another name, of the build's MergeLinkListResponseMessage (the same wire form), which the build compiles",
    MSG + "Messages.cs": "the build holds 25 of its 26 messages in files of their own, so joined whole it declares them twice; the one the build lacks, GetAttributeRealizationForValuesMessage, nothing calls",
    MSG + "RepositoryMessages.cs": "the build holds 17 of its 24 messages in files of their own, so joined whole it declares them twice; the 7 that the build lacks (LinkObjects, LinkObjectsWithUtcTimeTicks, UnlinkObjects, LinkExists, RenameLink, ExistsIntervalTo, Lock messages) nothing calls",
    MSG + "Serialization/PlasticExceptionSerialization.cs": "the build holds the newer file at the same path; its TypeAndVersion, which nothing calls, is the build's ExceptionTypeAndVersionSerialization",
    MSG + "Serialization/ReplicationHandlerMessagesSerialization.cs": "the build holds the newer file at the same path; its BranchesFilterSerializer and TranslationTableSerializer, which nothing calls, are SerializedSyncObjectManager.SerializeBranchesFilter and SerializedSecurityObjectManager.SerializeSEIDTranslationTable in the build",
    MSG + "Serialization/RepositoryHandlerMessagesSerialization.cs": "nothing calls it; older copy of the repository list serialization that the build's RepositoryListInfoResponseMessage holds; it caches owners in a Hashtable where SerializationHelper.SerializeSEIDHashtable takes a Dictionary<SEID, short>, reads repository ids as long and builds RepositoryInfo without a RepositoryType",
}


def kept_out_by_parts():
    text = ""
    for name in os.listdir(PARTS):
        if name.endswith(".props"):
            t = open(os.path.join(PARTS, name)).read()
            text += re.sub(BEGIN + r".*?" + re.escape(END), "", t, flags=re.S)
    return text


def reason(f, parts, left):
    if f in left:
        return "does not compile yet: uses types or members that no compiled file declares"
    if f in OLDER_COPIES:
        return OLDER_COPIES[f]
    if f.replace("src/", "$(Src)", 1) in KEPT_OUT or "$(Top)" + f in KEPT_OUT:
        return "a second copy of a class that another file holds; its part builds the fullest"
    for pattern, why in NOT_GLOBBED:
        if re.search(pattern, f):
            return why
    return "in no part of the build"


KEPT_OUT = ""


def main():
    write_sections({})
    parts, references, symbols = evaluate()
    left = set()
    while True:
        errors = check([f for f in parts if f not in left], references, symbols)
        print("left out %d, erroring now %d (bodies included)" % (len(left), len(errors)),
              flush=True)
        if not errors:
            break
        left |= set(errors)
    while True:
        by_part = {}
        for f in left:
            by_part.setdefault(parts.get(f, ""), set()).add(f)
        write_sections(by_part)
        code, errors, out = build()
        new = set(errors) - left
        print("left out %d, erroring now %d" % (len(left), len(new)), flush=True)
        if code == 0:
            break
        if not new:
            sys.stdout.write(out[-4000:])
            sys.exit("build fails with errors outside source files")
        left |= new
    write_test_section(())
    left_tests = set()
    while True:
        code, errors, out = build(TESTS)
        if code == 0:
            break
        new = set(errors) - left_tests
        if not new:
            sys.stdout.write(out[-4000:])
            sys.exit("the tests fail to build with errors outside test files")
        left_tests |= new
        write_test_section(left_tests)
        print("tests left out: %s" % ", ".join(sorted(new)), flush=True)
    global KEPT_OUT
    KEPT_OUT = kept_out_by_parts()
    tracked = subprocess.run(["git", "ls-files", "--", "0*.cs"], capture_output=True,
                             text=True, cwd=ROOT).stdout.split()
    with open(os.path.join(ROOT, "build", "left-out.txt"), "w") as h:
        h.write("# First-commit files that the build does not compile, and why.\n")
        for f in sorted(set(tracked) - (set(parts) - left)):
            h.write("%s\t%s\n" % (f, reason(f, parts, left)))
    print("compiled %d of %d files" % (len(parts) - len(left), len(parts)))


if __name__ == "__main__":
    main()
