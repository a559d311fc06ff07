/*
 * GetFileType checks the whole file name first, then the extension against the text set, then
 * against the binary set, each match ignoring case. A listed name wins over its extension, so
 * CMakeLists.txt is Text by name. An extension placed in both sets would come out Text, because
 * the text set is checked first.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common
{
    /// <summary>
    /// Tells text from binary by file name or extension alone. Anything not listed is Unknown, so
    /// the caller can look at the content.
    /// </summary>
    public static class WellKnownFileTypes
    {
        /// <summary>
        /// The extension is taken with or without its leading dot, ignoring case.
        /// </summary>
        public static FileType GetFileType(string fileName, string extension)
        {
            // The name is compared whole, so "Makefile" matches here but "Makefile.am" falls
            // through to its extension "am", which neither set holds, giving Unknown.
            if (!string.IsNullOrEmpty(fileName) && mTextFileNames.Contains(fileName))
                return FileType.Text;

            // Without an extension, only a listed name can be classified.
            if (string.IsNullOrEmpty(extension))
                return FileType.Unknown;

            // Only one leading dot is stripped: ".cs" and "cs" both give "cs", while "..cs" gives
            // ".cs", which no set holds.
            string ext = extension.StartsWith(".") ? extension.Substring(1) : extension;

            if (mTextExtensions.Contains(ext))
                return FileType.Text;

            // Reached only when the extension is not in the text set.
            if (mBinaryExtensions.Contains(ext))
                return FileType.Binary;

            return FileType.Unknown;
        }

        /// <summary>
        /// Whole names that are text whatever their extension, including dot files such as
        /// ".gitignore".
        /// </summary>
        static readonly HashSet<string> mTextFileNames = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase)
        {
            "Makefile", "Dockerfile", "README", "LICENSE", "CMakeLists.txt",
            ".gitignore", ".gitattributes", "ignore.conf", "cloaked.conf", "hidden_changes.conf"
        };

        /// <summary>
        /// Extensions without the dot, matched without case by the comparer.
        /// </summary>
        static readonly HashSet<string> mTextExtensions = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase)
        {
            "txt", "md", "cs", "csproj", "sln", "props", "targets", "c", "h", "cpp", "hpp", "cc",
            "cxx", "hxx", "m", "mm", "java", "kt", "scala", "go", "rs", "py", "rb", "pl", "php",
            "js", "jsx", "ts", "tsx", "css", "scss", "less", "html", "htm", "cshtml", "xml",
            "xaml", "xsd", "xsl", "json", "yaml", "yml", "ini", "conf", "config", "cfg", "sql",
            "sh", "bash", "bat", "cmd", "ps1", "vb", "fs", "swift", "lua", "shader", "hlsl",
            "glsl", "cginc", "uss", "uxml", "asmdef", "meta", "unity", "prefab", "mat", "asset",
            "csv", "tsv", "log", "properties", "gradle", "toml", "rst", "tex", "svg", "resx"
        };

        /// <summary>
        /// Checked after the text set, so it decides only extensions the text set lacks.
        /// </summary>
        static readonly HashSet<string> mBinaryExtensions = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase)
        {
            "exe", "dll", "pdb", "so", "dylib", "a", "lib", "o", "obj", "class", "jar", "war",
            "zip", "gz", "tgz", "bz2", "xz", "7z", "rar", "tar", "png", "jpg", "jpeg", "gif",
            "bmp", "tga", "tif", "tiff", "psd", "ico", "webp", "exr", "hdr", "fbx", "blend",
            "max", "ma", "mb", "3ds", "wav", "mp3", "ogg", "flac", "aif", "aiff", "mp4", "mov",
            "avi", "mkv", "wmv", "pdf", "doc", "docx", "xls", "xlsx", "ppt", "pptx", "ttf",
            "otf", "woff", "woff2", "bin", "dat", "db", "sqlite", "iso", "dmg", "msi", "apk",
            "ipa", "unitypackage", "bundle"
        };
    }
}
