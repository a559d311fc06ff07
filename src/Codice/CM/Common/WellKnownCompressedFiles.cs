/*
 * Answers whether a file extension belongs to a fixed set of formats, grouped as archives, audio,
 * documents, fonts, images, zip-based packages and video. The set is built once on the first
 * non-empty query and reused after that, and lookups ignore case.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common
{
    public static class WellKnownCompressedFiles
    {
        /// <summary>
        /// The extension must carry the leading dot: ".ZIP" matches ".zip" but "zip" does not. A
        /// null or empty extension returns false without building the set.
        /// </summary>
        public static bool IsAlreadyCompressed(string extension)
        {
            if (string.IsNullOrEmpty(extension))
            {
                return false;
            }

            // If two threads reach this at once, each may build a set and one assignment wins;
            // both sets hold the same entries.
            if (mCompressedExtensions == null)
            {
                mCompressedExtensions = InitializeCompressedExtensions();
            }

            // The match uses the extension alone; the file's content is never examined.
            return mCompressedExtensions.Contains(extension);
        }

        static HashSet<string> InitializeCompressedExtensions()
        {
            // OrdinalIgnoreCase compares without culture rules, so ".JPG" and ".jpg" match.
            HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // regular compressed
            result.Add(".7z");
            result.Add(".bz2");
            result.Add(".cab");
            result.Add(".gz");
            result.Add(".lz");
            result.Add(".lzh");
            result.Add(".lzma");
            result.Add(".rar");
            result.Add(".tbz2");
            result.Add(".tgz");
            result.Add(".txz");
            result.Add(".xz");
            result.Add(".zip");
            result.Add(".zst");

            // audio
            result.Add(".aac");
            result.Add(".flac");
            result.Add(".m4a");
            result.Add(".mp3");
            result.Add(".ogg");
            result.Add(".opus");
            result.Add(".wma");

            // documents
            result.Add(".docx");
            result.Add(".epub");
            result.Add(".odp");
            result.Add(".ods");
            result.Add(".odt");
            result.Add(".pdf");
            result.Add(".pptx");
            result.Add(".xlsx");

            // fonts
            result.Add(".woff");
            result.Add(".woff2");

            // images
            result.Add(".avif");
            result.Add(".gif");
            result.Add(".heic");
            result.Add(".heif");
            result.Add(".jp2");
            result.Add(".jpeg");
            result.Add(".jpg");
            result.Add(".png");
            result.Add(".webp");

            // zip derived archives, libraries, binaries
            result.Add(".aab");
            result.Add(".apk");
            result.Add(".crx");
            result.Add(".deb");
            result.Add(".ear");
            result.Add(".gem");
            result.Add(".ipa");
            result.Add(".jar");
            result.Add(".nupkg");
            result.Add(".rpm");
            result.Add(".unitypackage");
            result.Add(".vsix");
            result.Add(".war");
            result.Add(".whl");
            result.Add(".xpi");

            // video
            result.Add(".3gp");
            result.Add(".avi");
            result.Add(".flv");
            result.Add(".m4v");
            result.Add(".mkv");
            result.Add(".mov");
            result.Add(".mp4");
            result.Add(".mpeg");
            result.Add(".mpg");
            result.Add(".ogv");
            result.Add(".webm");
            result.Add(".wmv");

            // The caller stores the returned set in the static field, and nothing adds to it
            // afterwards.
            return result;
        }

        /// <summary>
        /// It is null until the first non-empty query, and volatile so other threads read the
        /// assigned set.
        /// </summary>
        static volatile HashSet<string> mCompressedExtensions;
    }
}
