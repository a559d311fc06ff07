/*
 * Splits free-form release-notes text into new-feature and bug entries, using the two start tokens
 * from the configuration as markers. Parse walks the text with an index. GetNote finds the nearest
 * token after that index and ends the note where the following token begins. ProcessNote files the
 * note's trimmed body and returns where to resume. Any text before a token goes to NewFeatures,
 * and text with neither token becomes one new-feature entry.
 */
using System.Collections.Generic;

using HalBot.Configuration;

namespace HalBot.ReleaseNotes
{
    internal static class ParseReleaseNotes
    {
        /// <summary>
        /// Returns null for empty input or for a text that is just "none" in any case with
        /// surrounding whitespace; otherwise it always returns a ReleaseNotes. Trace with tokens
        /// "[new]" and "[bug]" on "intro [new]A[bug]B": "intro" goes to NewFeatures, then "A" to
        /// NewFeatures, then "B" to Bugs, and the loop stops because the last note reaches the end
        /// of the text.
        /// </summary>
        public static ReleaseNotes Parse(string releaseNotesText, HalBotConfiguration.PlasticSCM.ReleaseNotesConfig relNotesConfig)
        {
            if (string.IsNullOrEmpty(releaseNotesText) ||
                releaseNotesText.Trim().Equals("none", System.StringComparison.InvariantCultureIgnoreCase))
            {
                return null;
            }

            ReleaseNotes result = new ReleaseNotes();

            // This check guarantees the first GetNote call finds a token; each later call starts
            // exactly at a token, so note is not null inside the loop.
            if (!ContainsAnyFeatureTag(releaseNotesText, relNotesConfig))
            {
                result.NewFeatures.Add(releaseNotesText);
                return result;
            }

            int index = 0;
            while (index != -1)
            {
                // Get next notes
                NoteBounds note = GetNote(releaseNotesText, index, relNotesConfig);

                // Add any content between previous notes and this one
                if ((note.Start.Position - note.Start.Type.Length) != index)
                {
                    result.NewFeatures.Add(
                        GetUntaggedContent(releaseNotesText, index, note));
                }

                // Resumes at the start of the next token, or gets -1 once this note ran to the end
                // of the text.
                index = ProcessNote(note, releaseNotesText, result, relNotesConfig);
            }

            return result;
        }

        private static bool ContainsAnyFeatureTag(
            string releaseNotes, HalBotConfiguration.PlasticSCM.ReleaseNotesConfig relNotesConfig)
        {
            return releaseNotes.Contains(relNotesConfig.NewNoteStartToken) ||
                   releaseNotes.Contains(relNotesConfig.BugNoteStartToken);
        }

        private static int ProcessNote(NoteBounds note, string releaseNotesText, ReleaseNotes releaseNotes, 
            HalBotConfiguration.PlasticSCM.ReleaseNotesConfig relNotesConfig)
        {
            // The body runs from just after the token up to End, so all text after the last token
            // belongs to that last note.
            string newNote = releaseNotesText.Substring(
                note.Start.Position, note.End - note.Start.Position).Trim();

            if (note.Start.Type.Equals(relNotesConfig.NewNoteStartToken))
            {
                releaseNotes.NewFeatures.Add(newNote);
            }

            if (note.Start.Type.Equals(relNotesConfig.BugNoteStartToken))
            {
                releaseNotes.Bugs.Add(newNote);
            }

            return note.End == releaseNotesText.Length ? -1 : note.End;
        }

        static NoteBounds GetNote(string notes, int startingIndex, HalBotConfiguration.PlasticSCM.ReleaseNotesConfig relNotesConfig)
        {
            NoteStart firstTagIndex = GetNextNoteStartTokenIndex(notes, startingIndex, relNotesConfig);

            if (firstTagIndex == null)
            {
                return null;
            }

            // The second search starts after the first token's text, so it cannot find the same
            // token again; End is where the next token starts, or the text length when none
            // follows.
            NoteStart secondTagIndex = GetNextNoteStartTokenIndex(notes, firstTagIndex.Position, relNotesConfig);

            return new NoteBounds
            {
                Start = firstTagIndex,
                End = secondTagIndex != null ? secondTagIndex.Position - secondTagIndex.Type.Length : notes.Length
            };
        }

        /// <summary>
        /// Searches for both tokens from startingIndex and keeps the match whose Position, the
        /// index just past the token, is lowest; on equal Positions the bug token, listed first,
        /// wins because the comparison is strict.
        /// </summary>
        static NoteStart GetNextNoteStartTokenIndex(string notes, int startingIndex, HalBotConfiguration.PlasticSCM.ReleaseNotesConfig relNotesConfig)
        {
            List<NoteStart> indexes = new List<NoteStart>
            {
                GetNextIndexForToken(relNotesConfig.BugNoteStartToken, notes, startingIndex),
                GetNextIndexForToken(relNotesConfig.NewNoteStartToken, notes, startingIndex),
            };

            // Return the note start with the lowest position, or null if none was found
            NoteStart result = null;
            foreach (NoteStart index in indexes)
            {
                if (index == null)
                {
                    continue;
                }

                if (result == null || result.Position > index.Position)
                {
                    result = index;
                }
            }

            return result;
        }

        static NoteStart GetNextIndexForToken(string token, string notes, int startingIndex)
        {
            int pos = notes.IndexOf(token, startingIndex);

            if (pos == -1)
            {
                return null;
            }

            // Position points past the token: "[bug]" found at 12 gives Position 17, and callers
            // subtract Type.Length to get back to the token start.
            return new NoteStart
            {
                Type = token,
                Position = pos + token.Length
            };
        }

        static string GetUntaggedContent(string releaseNotesText, int currentIndex, NoteBounds nextNote)
        {
            // Measures from currentIndex up to the token start; in the trace above, 11 - 0 - 5 = 6
            // takes "intro " before trimming.
            int length = nextNote.Start.Position - currentIndex - nextNote.Start.Type.Length;
            return releaseNotesText.Substring(currentIndex, length).Trim();
        }

        /// <summary>
        /// End is an exclusive index into the text, either the start of the next token or the text
        /// length.
        /// </summary>
        private class NoteBounds
        {
            internal NoteStart Start;
            internal int End;
        }

        /// <summary>
        /// Type holds the matched token text and Position the index just after it.
        /// </summary>
        private class NoteStart
        {
            internal string Type;
            internal int Position;
        }
    }
}
