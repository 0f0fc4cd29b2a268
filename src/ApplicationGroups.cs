/*
 * Turns a flat list of process snapshots into per-application groups for display, and leaves out
 * the group of a given game process. Build first merges entries that share a process id and start
 * time into cloned records. It then asks Describe for each record's key, display name and
 * protection flag, and collects records under that key. Groups matching the game are dropped and
 * the rest are sorted. NormalizePath is used by both the merge step and Describe, so paths are
 * compared in one canonical form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;

namespace ElveLia
{
    /// <summary>
    /// Its totals and flags are computed from Processes on every read, so they follow later changes
    /// to the list.
    /// </summary>
    public sealed class ApplicationGroup
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public List<ProcessEntry> Processes { get; set; }

        public ApplicationGroup()
        {
            Processes = new List<ProcessEntry>();
        }

        /// <summary>
        /// Adds only positive, finite sizes and skips null entries, so a NaN or -1 reading adds
        /// nothing; a null list gives 0.
        /// </summary>
        public double MemoryMb
        {
            get
            {
                var total = 0.0;
                if (Processes == null) return total;
                foreach (var process in Processes)
                {
                    if (process == null || double.IsNaN(process.MemoryMb) || double.IsInfinity(process.MemoryMb) || process.MemoryMb <= 0) continue;
                    total += process.MemoryMb;
                }

                return total;
            }
        }

        /// <summary>
        /// A null or empty list, a null entry or any protected member makes the whole group
        /// protected.
        /// </summary>
        public bool IsProtected
        {
            get
            {
                if (Processes == null || Processes.Count == 0) return true;
                foreach (var process in Processes)
                    if (process == null || process.IsProtected) return true;
                return false;
            }
        }

        public bool HasWindow
        {
            get
            {
                if (Processes == null) return false;
                foreach (var process in Processes)
                    if (process != null && !string.IsNullOrWhiteSpace(process.Title)) return true;
                return false;
            }
        }
    }

    public static class ApplicationGroups
    {
        /// <summary>
        /// Combines id and start ticks in invariant form, e.g. id 4120 started at tick 900 gives
        /// 4120:900, so a reused id with a new start time counts as a different process.
        /// </summary>
        public static string IdentityKey(ProcessEntry process)
        {
            if (process == null) throw new ArgumentNullException("process");
            return process.Id.ToString(CultureInfo.InvariantCulture) + ":" + process.StartTicks.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Input entries are not modified: the first occurrence of each identity is cloned, and
        /// later duplicates are merged into that clone. Null entries are skipped and a null list
        /// throws. A null game excludes nothing.
        /// </summary>
        public static List<ApplicationGroup> Build(IEnumerable<ProcessEntry> entries, ProcessEntry game)
        {
            if (entries == null) throw new ArgumentNullException("entries");

            var seen = new Dictionary<string, ProcessEntry>(StringComparer.Ordinal);
            var unique = new List<ProcessEntry>();
            foreach (var entry in entries)
            {
                if (entry == null) continue;
                var key = IdentityKey(entry);
                ProcessEntry existing;
                if (seen.TryGetValue(key, out existing))
                {
                    // A duplicate with a different normalized path marks the record protected; two
                    // paths that both fail to normalize compare as equal nulls.
                    existing.IsProtected |= entry.IsProtected || !String.Equals(NormalizePath(existing.Path), NormalizePath(entry.Path), StringComparison.OrdinalIgnoreCase);
                    if (String.IsNullOrWhiteSpace(existing.Title) && !String.IsNullOrWhiteSpace(entry.Title)) existing.Title = entry.Title;
                    // Keeps the larger cleaned size, so an invalid reading on either side counts
                    // as 0 and cannot win.
                    existing.MemoryMb = Math.Max(CleanMemory(existing.MemoryMb), CleanMemory(entry.MemoryMb));
                    continue;
                }

                var clean = Clone(entry);
                seen.Add(key, clean);
                unique.Add(clean);
            }

            // The game is matched two ways: by the key its own descriptor yields, and below by the
            // key of any record that shares its identity.
            var gameKey = game == null ? null : Describe(game).Key;
            var gameIdentity = game == null ? null : IdentityKey(game);
            var preserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (gameKey != null) preserved.Add(gameKey);
            var groups = new Dictionary<string, ApplicationGroup>(StringComparer.OrdinalIgnoreCase);
            foreach (var process in unique)
            {
                var descriptor = Describe(process);
                // Protection only accumulates; a descriptor never clears a flag set by the input
                // or by the merge.
                process.IsProtected |= descriptor.Protected;
                if (gameIdentity != null && IdentityKey(process) == gameIdentity) preserved.Add(descriptor.Key);
                ApplicationGroup group;
                if (!groups.TryGetValue(descriptor.Key, out group))
                {
                    group = new ApplicationGroup { Key = descriptor.Key, Name = descriptor.Name };
                    groups.Add(descriptor.Key, group);
                }
                group.Processes.Add(process);
            }

            var result = new List<ApplicationGroup>();
            foreach (var group in groups.Values)
            {
                // Every process that shares the game's key, such as other instances of the same
                // executable, is left out along with it.
                if (preserved.Contains(group.Key)) continue;
                // Members are ordered by id, then by start ticks.
                group.Processes.Sort(delegate (ProcessEntry a, ProcessEntry b)
                {
                    var id = a.Id.CompareTo(b.Id);
                    return id != 0 ? id : a.StartTicks.CompareTo(b.StartTicks);
                });
                result.Add(group);
            }

            // Unprotected groups come first because false sorts before true, then larger memory,
            // then name and key case-insensitively; e.g. an unprotected 800 MB group precedes an
            // unprotected 50 MB one, and any protected group follows both.
            result.Sort(delegate (ApplicationGroup a, ApplicationGroup b)
            {
                var protectedOrder = a.IsProtected.CompareTo(b.IsProtected);
                if (protectedOrder == 0) protectedOrder = b.MemoryMb.CompareTo(a.MemoryMb);
                if (protectedOrder == 0) protectedOrder = StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name);
                return protectedOrder == 0 ? StringComparer.OrdinalIgnoreCase.Compare(a.Key, b.Key) : protectedOrder;
            });
            return result;
        }

        /// <summary>
        /// Classification of one process: grouping key, shown label, and whether it must be treated
        /// as protected.
        /// </summary>
        private sealed class Descriptor
        {
            public string Key;
            public string Name;
            public bool Protected;
        }

        /// <summary>
        /// Key prefixes keep identity, package and executable keys from colliding. Without a usable
        /// path, the process gets its own identity key and forms a protected group of one.
        /// </summary>
        private static Descriptor Describe(ProcessEntry entry)
        {
            var path = NormalizePath(entry.Path);
            var executable = path == null ? StripExe(entry.Name) : StripExe(Path.GetFileName(path));
            var name = DisplayName(executable);
            if (String.IsNullOrWhiteSpace(name)) name = "Processo " + entry.Id.ToString(CultureInfo.InvariantCulture);

            if (path == null) return new Descriptor { Key = "identity:" + IdentityKey(entry), Name = name, Protected = true };

            string root, product;
            // Every executable inside a recognized package shares the package folder as its key,
            // so its helper processes land in one protected group.
            if (TryOpenAIPackage(path, out root, out product))
                return new Descriptor { Key = "package:" + root.ToUpperInvariant(), Name = product, Protected = true };

            // Protection is raised by a fixed set of executable names, by folder segments or
            // folder pairs matching fixed names; the loop stops before the last segment, so the
            // file name is not checked as a folder.
            var critical = String.Equals(executable, "codex", StringComparison.OrdinalIgnoreCase)
                || String.Equals(executable, "chatgpt", StringComparison.OrdinalIgnoreCase)
                || String.Equals(executable, "callavia", StringComparison.OrdinalIgnoreCase)
                || String.Equals(executable, "elvelia", StringComparison.OrdinalIgnoreCase);
            var parts = path.Split('\\');
            for (var i = 0; i < parts.Length - 1; i++)
            {
                if (String.Equals(parts[i], "callavia", StringComparison.OrdinalIgnoreCase) || String.Equals(parts[i], "elvelia", StringComparison.OrdinalIgnoreCase)) critical = true;
                if (i > 0 && String.Equals(parts[i - 1], "OpenAI", StringComparison.OrdinalIgnoreCase) && (String.Equals(parts[i], "Codex", StringComparison.OrdinalIgnoreCase) || String.Equals(parts[i], "ChatGPT", StringComparison.OrdinalIgnoreCase))) critical = true;
            }

            // The upper-cased full path merges instances of one file case-insensitively and keeps
            // equal file names in different folders apart; an id or start tick of zero or less
            // also protects.
            return new Descriptor { Key = "exe:" + path.ToUpperInvariant(), Name = name, Protected = critical || entry.Id <= 0 || entry.StartTicks <= 0 };
        }

        private static bool TryOpenAIPackage(string path, out string root, out string product)
        {
            root = null;
            product = null;
            var parts = path.Split('\\');
            for (var i = 0; i + 2 < parts.Length; i++)
            {
                if (!String.Equals(parts[i], "WindowsApps", StringComparison.OrdinalIgnoreCase)) continue;
                var package = parts[i + 1].Split('_');
                if (package.Length != 5 || !String.Equals(package[4], "2p2nqsd0c76g0", StringComparison.OrdinalIgnoreCase)) continue;
                if (String.Equals(package[0], "OpenAI.Codex", StringComparison.OrdinalIgnoreCase)) product = "Codex";
                else if (String.Equals(package[0], "OpenAI.ChatGPT", StringComparison.OrdinalIgnoreCase)) product = "ChatGPT";
                else continue;
                Version version;
                // Build and Revision are -1 for fewer than four components, so a version such as
                // 1.2 is rejected and product is reset.
                if (!Version.TryParse(package[1], out version) || version.Build < 0 || version.Revision < 0) { product = null; continue; }
                if (!String.Equals(package[2], "x64", StringComparison.OrdinalIgnoreCase) && !String.Equals(package[2], "x86", StringComparison.OrdinalIgnoreCase) && !String.Equals(package[2], "arm64", StringComparison.OrdinalIgnoreCase) && !String.Equals(package[2], "neutral", StringComparison.OrdinalIgnoreCase)) { product = null; continue; }
                // Root keeps the path through the package folder, so every file beneath that
                // folder maps to the same root.
                root = String.Join("\\", parts, 0, i + 2);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns an absolute path or null. Only drive-letter paths such as C:\x\a.exe and UNC
        /// shares are accepted; relative and \\.\ device paths give null.
        /// </summary>
        private static string NormalizePath(string value)
        {
            if (String.IsNullOrWhiteSpace(value)) return null;
            var path = value.Trim().Replace('/', '\\');
            // Strips long-path prefixes, e.g. \\?\UNC\srv\share\a.exe becomes \\srv\share\a.exe,
            // so both spellings of one file compare equal.
            if (path.StartsWith("\\\\?\\UNC\\", StringComparison.OrdinalIgnoreCase)) path = "\\\\" + path.Substring(8);
            else if (path.StartsWith("\\\\?\\", StringComparison.OrdinalIgnoreCase)) path = path.Substring(4);
            var localDrive = path.Length >= 3 && Char.IsLetter(path[0]) && path[1] == ':' && path[2] == '\\';
            var uncShare = path.StartsWith("\\\\", StringComparison.Ordinal) && !path.StartsWith("\\\\.\\", StringComparison.Ordinal);
            if (!localDrive && !uncShare) return null;
            try
            {
                // GetFullPath resolves segments such as .. so differently written paths collapse
                // to one form; a result with no file name or no extension is rejected.
                path = Path.GetFullPath(path);
                if (String.IsNullOrWhiteSpace(Path.GetFileName(path)) || Path.GetExtension(path).Length == 0) return null;
                return path;
            }
            catch (ArgumentException) { return null; }
            catch (NotSupportedException) { return null; }
            catch (PathTooLongException) { return null; }
            catch (SecurityException) { return null; }
        }

        /// <summary>
        /// Trims the name and drops a trailing .exe in any case, e.g. Tool.EXE gives Tool; blank
        /// input gives an empty string.
        /// </summary>
        private static string StripExe(string name)
        {
            if (String.IsNullOrWhiteSpace(name)) return String.Empty;
            name = name.Trim();
            return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - 4) : name;
        }

        /// <summary>
        /// Maps a fixed list of executable names, case-insensitively, to display labels; any other
        /// name passes through unchanged.
        /// </summary>
        private static string DisplayName(string executable)
        {
            if (String.Equals(executable, "chrome", StringComparison.OrdinalIgnoreCase)) return "Chrome";
            if (String.Equals(executable, "msedge", StringComparison.OrdinalIgnoreCase)) return "Edge";
            if (String.Equals(executable, "firefox", StringComparison.OrdinalIgnoreCase)) return "Firefox";
            if (String.Equals(executable, "codex", StringComparison.OrdinalIgnoreCase)) return "Codex";
            if (String.Equals(executable, "chatgpt", StringComparison.OrdinalIgnoreCase)) return "ChatGPT";
            if (String.Equals(executable, "callavia", StringComparison.OrdinalIgnoreCase)) return "Callavia";
            if (String.Equals(executable, "elvelia", StringComparison.OrdinalIgnoreCase)) return "elveLia";
            return executable;
        }

        private static double CleanMemory(double memory)
        {
            return double.IsNaN(memory) || double.IsInfinity(memory) || memory < 0 ? 0 : memory;
        }

        /// <summary>
        /// Copies every field with memory already cleaned, so later merges change only the copy.
        /// </summary>
        private static ProcessEntry Clone(ProcessEntry entry)
        {
            return new ProcessEntry { Id = entry.Id, StartTicks = entry.StartTicks, Name = entry.Name, Title = entry.Title, Path = entry.Path, MemoryMb = CleanMemory(entry.MemoryMb), CpuPercent = entry.CpuPercent, IsProtected = entry.IsProtected };
        }
    }
}
