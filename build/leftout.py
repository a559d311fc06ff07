#!/usr/bin/env python3
"""Brings into the build every first-commit file that compiles, and leaves out the rest.

Starts from every file that the parts' globs (build/Server/parts/*.props) name, builds, and
leaves out each file that the compiler reports an error in; repeats until the build is green.
The files left out are written into the left-out section of their part's props file, and
listed in build/left-out.txt, which README's "Left out of the build" points to.

    python3 build/leftout.py            # from the project root
"""
import json, os, re, subprocess, sys

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
PROJ = os.path.join(ROOT, "build", "Server", "Server.csproj")
PARTS = os.path.join(ROOT, "build", "Server", "parts")
BEGIN, END = "<!-- left-out:begin", "<!-- left-out:end -->"
ERROR = re.compile(r"^\s*(.+?\.cs)\(\d+,\d+\): error (CS\d+)", re.M)
LOADER = "001_Codice/src/Codice/CM/Loader/LoaderApp.cs"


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


def compile_items():
    out = subprocess.run(["dotnet", "msbuild", PROJ, "-getItem:Compile"],
                         capture_output=True, text=True, cwd=ROOT).stdout
    items = json.loads(out)["Items"]["Compile"]
    return {os.path.relpath(i["FullPath"], ROOT): i.get("Part", "") for i in items}


def build():
    r = subprocess.run(["dotnet", "build", PROJ, "--no-restore", "-v", "q", "-clp:NoSummary",
                        "-p:TreatWarningsAsErrors=false"],
                       capture_output=True, text=True, cwd=ROOT)
    errors = {}
    for m in ERROR.finditer(r.stdout):
        f = os.path.relpath(os.path.abspath(m.group(1)), ROOT)
        errors.setdefault(f, set()).add(m.group(2))
    return r.returncode, errors, r.stdout


NOT_GLOBBED = [
    (r"\.\d\.cs$", "a twin of X.cs (or a piece of it): the build compiles one copy, the fullest"),
    (r"^006_PlasticPipe5/src/PlasticPipe/", "older copy of the protocol messages that 001 holds"),
    (r"^006_PlasticPipe5/src/PlasticPipe5/Codice/Nunit/", "older test helpers, not part of the program"),
    (r"^006_PlasticPipe5/", "older copy in PlasticPipe5.* namespaces; 001 holds the file at the same path, or it is not joined yet"),
    (r"^001_Codice/src/PolarionPlug/", "older copy of 003_PolarionPlug, which the build compiles"),
    (r"^00[245]_Codice/src/(Utils|Client/Common)/", "copy of a file that another numbered folder holds"),
]


def reason(f, parts, left):
    if f in left:
        return "does not compile yet: uses types or members that no compiled file declares"
    for pattern, why in NOT_GLOBBED:
        if re.search(pattern, f):
            return why
    return "in no part of the build"


def main():
    write_sections({})
    parts = compile_items()
    left = set()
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
    tracked = subprocess.run(["git", "ls-files", "--", "0*.cs"], capture_output=True,
                             text=True, cwd=ROOT).stdout.split()
    with open(os.path.join(ROOT, "build", "left-out.txt"), "w") as h:
        h.write("# First-commit files that the build does not compile, and why.\n")
        for f in sorted(set(tracked) - (set(parts) - left)):
            h.write("%s\t%s\n" % (f, reason(f, parts, left)))
    print("compiled %d of %d files" % (len(parts) - len(left), len(parts)))


if __name__ == "__main__":
    main()
