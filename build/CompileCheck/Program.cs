using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

// args: references file, source files file, preprocessor symbols (;-separated).
// Prints one line per error: path(line,col): error CSxxxx: message
// Source generators don't run here, so a partial method that one implements ([GeneratedRegex])
// is not reported (CS8795); leftout.py's build confirms it.
var references = File.ReadAllLines(args[0]).Where(l => l.Length > 0)
    .Select(p => (MetadataReference)MetadataReference.CreateFromFile(p)).ToList();
var files = File.ReadAllLines(args[1]).Where(l => l.Length > 0).ToList();
var symbols = args.Length > 2 ? args[2].Split(';', StringSplitOptions.RemoveEmptyEntries) : Array.Empty<string>();
var parseOptions = new CSharpParseOptions(LanguageVersion.Latest, preprocessorSymbols: symbols);
var trees = files.AsParallel().Select(
    f => CSharpSyntaxTree.ParseText(File.ReadAllText(f), parseOptions, f)).ToList();
var compilation = CSharpCompilation.Create("plasticd", trees, references,
    new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, allowUnsafe: true));
var errors = compilation.GetDiagnostics()
    .Where(d => d.Severity == DiagnosticSeverity.Error && d.Location.IsInSource && d.Id != "CS8795")
    .Select(d =>
    {
        var span = d.Location.GetLineSpan();
        return $"{span.Path}({span.StartLinePosition.Line + 1},{span.StartLinePosition.Character + 1}): error {d.Id}: {d.GetMessage()}";
    })
    .Distinct();
foreach (var line in errors)
    Console.WriteLine(line);
