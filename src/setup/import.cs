using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace Nhl2k8Setup {
    // One roster file found while importing.
    public class RosterFile {
        public string Source;       // zip entry, or the file's own name
        public string DisplayName;  // name shown for the roster
        public byte[] Data;         // the raw bytes of SaveGame.dat
    }

    // Turns roster saves into files the game itself can load.
    //
    // A roster comes as a bare SaveGame.dat / .ROS file, as an Xbox 360 save package
    // (CON, LIVE or PIRS) holding SaveGame.dat, or as a .zip holding either.
    //
    // Where it goes:
    //   <profile>\54540809\00000001\<name>\SaveGame.dat
    //   <profile>\54540809\Headers\00000001\<name>.header
    //
    // The header file written next to it:
    //   offset  size  content
    //   0       4     1 (big-endian)
    //   4       4     1, saved game (big-endian)
    //   8       254   display name, UTF-16BE, NUL padded
    //   264     41    the roster's file name, ASCII
    //   320     4     title id (big-endian)

    public static class RosterImport {
        /// <summary>
        /// Also written big-endian at header offset 320 and compared with the package's title id at
        /// offset 864, so both uses must stay this one value.
        /// </summary>
        public const uint TitleId = 0x54540809;   // 1414793225
        /// <summary>
        /// Content type 1, written at header offset 4 and required at package offset 836.
        /// </summary>
        const uint SavedGame = 1;
        // Profile used when no existing profile holds the game's folder.
        const string DefaultProfile = "B13EBABEBABEBABE";

        // Where roster files go: <Documents>\nhl2k8.
        public static string SavesRoot() {
            // ProfileDir and Install build every install path under this folder.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "nhl2k8");
        }

        // Every roster inside a .zip, or the one roster in any other file.
        public static List<RosterFile> Load(string path) {
            var found = new List<RosterFile>();
            // Only the extension decides the path taken; a zip renamed to .ros is read as one bare
            // roster and goes through the bare-roster checks.
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".rar" || ext == ".7z")
                throw new Exception("This is a " + ext + " archive. Unpack it first (for example with 7-Zip), then choose the .ROS file inside.");
            if (ext == ".zip") {
                using (var zip = ZipFile.OpenRead(path)) {
                    foreach (var e in zip.Entries) {
                        string n = e.Name.ToLowerInvariant();
                        // Only entries named *.ros or SaveGame.dat are read, matched on the name
                        // without its folder; other files in the archive are ignored.
                        if (!n.EndsWith(".ros") && n != "savegame.dat") continue;
                        // Length is the uncompressed size; oversized entries are skipped quietly,
                        // while a bare file over the same 16 MiB limit is an error.
                        if (e.Length > 16 * 1024 * 1024) continue;
                        using (var s = e.Open()) using (var m = new MemoryStream()) {
                            s.CopyTo(m);
                            // Source reads like "pack.zip > rosters/x.ros" for messages; the
                            // fallback name is the zip's own, so every roster in one zip shares
                            // it.
                            found.Add(FromBytes(m.ToArray(), Path.GetFileName(path) + " > " + e.FullName, Path.GetFileNameWithoutExtension(path)));
                        }
                    }
                }
                // Also reached when every matching entry was over the size limit.
                if (found.Count == 0)
                    throw new Exception("No .ROS roster file was found inside " + Path.GetFileName(path) + ".");
                return found;
            } else {
                var info = new FileInfo(path);
                // Checked before reading, so a large file is never loaded whole.
                if (info.Length > 16 * 1024 * 1024) throw new Exception(Path.GetFileName(path) + " is too big to be a roster file.");
                found.Add(FromBytes(File.ReadAllBytes(path), Path.GetFileName(path), Path.GetFileNameWithoutExtension(path)));
                return found;
            }
        }

        /// <summary>
        /// Returns a checked roster with a display name, or throws with a message naming the
        /// source.
        /// </summary>
        static RosterFile FromBytes(byte[] b, string source, string fallbackName) {
            var r = new RosterFile();
            r.Source = source;
            // Under 4 bytes the head stays empty and the data is treated as bare, where
            // CheckRoster rejects it on size.
            string head = b.Length >= 4 ? Encoding.ASCII.GetString(b, 0, 4) : "";
            // An Xbox 360 save package: check that it is this game's saved game,
            // take SaveGame.dat out of it and use the package's display name.
            if (head == "CON " || head == "LIVE" || head == "PIRS") {
                // At least ten 4096-byte blocks (40960 bytes); this also keeps the fixed header
                // reads below, up to offset 1169, inside the array.
                if (b.Length < 10 * 4096)
                    throw new Exception(source + " is not a complete Xbox 360 save.");
                if (BE32(b, 864) != TitleId)   // title id, package header offset 0x360
                    throw new Exception(source + " is a save from a different game, not NHL 2K8.");
                if (BE32(b, 836) != SavedGame)
                    throw new Exception(source + " is not a saved-game file.");
                r.Data = ExtractSaveGame(b, source);
                // 128 bytes at 1041 are 64 UTF-16BE characters; text after the first NUL is
                // dropped.
                string s = Encoding.BigEndianUnicode.GetString(b, 1041, 128);
                int z = s.IndexOf('\0'); if (z >= 0) s = s.Substring(0, z);
                r.DisplayName = s.Trim();
            } else {
                r.Data = b;   // a bare roster: SaveGame.dat or .ROS
            }
            // An empty name or the literal "Roster" gives way to the file name without extension.
            if (r.DisplayName == null || r.DisplayName.Length == 0 || r.DisplayName == "Roster")
                r.DisplayName = fallbackName;
            // Names shaped like the generated folder names, e.g. "0A1B2C3D-4E5F6071", and a bare
            // "SaveGame" are replaced.
            if (Regex.IsMatch(r.DisplayName, "^[0-9A-Fa-f]{8}-[0-9A-Fa-f]{8}$") ||
                r.DisplayName.Equals("SaveGame", StringComparison.OrdinalIgnoreCase))
                r.DisplayName = "Imported Roster";
            r.DisplayName = CleanName(r.DisplayName);
            // CleanName leaves nothing when every character was dropped, hence the second
            // fallback.
            if (r.DisplayName.Length == 0) r.DisplayName = "Imported Roster";
            // Runs on the extracted SaveGame.dat too, so a package holding a franchise save is
            // rejected here.
            CheckRoster(r.Data, source);
            return r;
        }

        static void CheckRoster(byte[] d, string source) {
            // Accepts 524288 to 2097152 bytes, both ends included.
            if (d.Length < 512 * 1024 || d.Length > 2 * 1024 * 1024)
                throw new Exception(source + " does not look like an NHL 2K8 roster (wrong size; franchise and season saves can't be imported).");
            // The six bytes, trailing NUL included, must appear somewhere in the data.
            byte[] marker = Encoding.ASCII.GetBytes("DET52\0");
            if (IndexOf(d, marker) < 0)
                throw new Exception(source + " does not look like an NHL 2K8 roster.");
        }

        // STFS package: hash blocks are interleaved with data,
        // so file blocks are NOT sequential on disk.
        static byte[] ExtractSaveGame(byte[] b, string source) {
            uint dataStart = BE32(b, 0x340);                   // header size
            // Rounds the header size up to a 4096 boundary, e.g. 0x971A becomes 0xA000; 0xA000
            // stays as is.
            long baseOffset = ((long)dataStart + 0xFFF) & ~0xFFFL;
            int volume = 0x379;                                // volume descriptor
            // Bit 0 of the descriptor's third byte means one hash block per table, otherwise two;
            // BlockOffset multiplies by this.
            int perHashTable = (b[volume + 2] & 1) != 0 ? 1 : 2;
            // Count is 16-bit and the first block 24-bit, both little-endian, unlike the
            // big-endian header fields.
            int tableBlockCount = b[volume + 3] | (b[volume + 4] << 8);
            int tableBlock = b[volume + 5] | (b[volume + 6] << 8) | (b[volume + 7] << 16);

            for (int t = 0; t < tableBlockCount; t++) {
                // Table blocks are mapped like file blocks, since hash blocks sit between them
                // too.
                long off = BlockOffset(tableBlock + t, baseOffset, perHashTable);
                for (int e = 0; e < 64; e++) {
                    long entry = off + e * 0x40;
                    // A zero first byte ends the table; an entry that would run past the data also
                    // ends the search in that block.
                    if (entry + 0x40 > b.Length || b[entry] == 0) break;
                    int nameFlags = b[entry + 0x28];
                    // Low 6 bits are the name length (up to 63); bit 6 marks one contiguous run
                    // and bit 7 a directory.
                    int len = nameFlags & 0x3F;
                    string name = Encoding.ASCII.GetString(b, (int)entry, len);
                    if (!name.Equals("SaveGame.dat", StringComparison.OrdinalIgnoreCase)) continue;
                    if ((nameFlags & 0x80) != 0) continue;   // directory entry
                    if ((nameFlags & 0x40) == 0)
                        throw new Exception(source + ": this save is stored in a layout the importer doesn't read (not one continuous run). Please report it.");
                    // Block count and start block are 24-bit little-endian; the size at +0x34 is
                    // big-endian.
                    int blockCount = b[entry + 0x29] | (b[entry + 0x2A] << 8) | (b[entry + 0x2B] << 16);
                    int start = b[entry + 0x2F] | (b[entry + 0x30] << 8) | (b[entry + 0x31] << 16);
                    int fileSize = (int)BE32(b, (int)entry + 0x34);
                    // The blocks must cover the size, e.g. 300000 bytes needs at least 74 blocks
                    // (73 × 4096 = 299008).
                    if (fileSize <= 0 || (long)blockCount * 4096 < fileSize)
                        throw new Exception(source + ": the save's file table is damaged.");
                    byte[] outp = new byte[fileSize];
                    // Each block number is mapped on its own, since hash blocks may sit between
                    // neighbours on disk; the last block copies only the bytes left.
                    for (int i = 0, w = 0; i < blockCount && w < fileSize; i++) {
                        long src = BlockOffset(start + i, baseOffset, perHashTable);
                        int n = Math.Min(4096, fileSize - w);
                        if (src + n > b.Length) throw new Exception(source + " is cut short (incomplete download?).");
                        Buffer.BlockCopy(b, (int)src, outp, w, n);
                        w += n;
                    }
                    return outp;
                }
            }
            throw new Exception(source + " has no SaveGame.dat inside.");
        }

        // STFS block -> file offset, skipping the hash blocks that come before it
        // at each level of the hash tree.
        static long BlockOffset(int block, long baseOffset, int perHashTable) {
            long diskBlock = block;
            // 0xAA is 170; the next levels are 170² (28900) and 170³ (4913000).
            int[] levels = new int[] { 0xAA, 0x70E4, 0x4AF768 };
            foreach (int div in levels) {
                // With one hash block per table: block 0 gives 0 + 1 = 1 and stops; block 170
                // gives 170 + 2 = 172, then + 1 = 173, so baseOffset + 173 × 4096.
                diskBlock += ((long)block + div) / div * perHashTable;
                if (block < div) break;
            }
            return baseOffset + (diskBlock * 4096);
        }

        // Letters, digits, space and -'. only ('_' becomes a space), at most 24 characters.
        public static string CleanName(string s) {
            var sb = new StringBuilder();
            foreach (char c in (s ?? "")) {
                // Other characters, accented letters too, are dropped, not replaced.
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || " -'.".IndexOf(c) >= 0) sb.Append(c);
                else if (c == '_') sb.Append(' ');
            }
            // Runs of spaces collapse to one, e.g. "My__Team" becomes "My Team".
            string t = Regex.Replace(sb.ToString(), @" +", " ").Trim();
            // Trimmed again so the cut cannot leave a trailing space.
            if (t.Length > 24) t = t.Substring(0, 24).Trim();
            return t;
        }

        // An existing profile folder that holds the game's 54540809 folder,
        // preferring the default profile.
        public static string ProfileDir() {
            string root = SavesRoot();
            string anyProfile = null;
            if (Directory.Exists(root)) {
                foreach (string profile in Directory.GetDirectories(root)) {
                    // Profile folders must be 16 hex digits, compared upper-case.
                    string id = Path.GetFileName(profile).ToUpperInvariant();
                    if (!Regex.IsMatch(id, "^[0-9A-F]{16}$") || !Directory.Exists(Path.Combine(profile, "54540809"))) continue;
                    // The default profile wins even when another match came earlier in the
                    // listing.
                    if (id == DefaultProfile) return profile;
                    if (anyProfile == null) anyProfile = profile;
                }
            }
            // With no match the default profile path is returned even if it doesn't exist; Install
            // creates it.
            return anyProfile ?? Path.Combine(root, DefaultProfile);
        }

        // Writes the roster and its header under a new random name and returns
        // the roster's folder.
        public static string Install(RosterFile r, string displayName) {
            string titleDir = Path.Combine(ProfileDir(), "54540809");
            string rosterDir = Path.Combine(titleDir, "00000001");
            string headerDir = Path.Combine(titleDir, "Headers", "00000001");

            var rnd = new Random();
            string name;
            // The name must be free both as a roster folder and as a header file, since both are
            // written under it.
            do {
                // Random.Next is never negative, so each part is eight hex digits starting 0–7; 21
                // characters in all, e.g. "1A2B3C4D-0E5F6A7B.ROS".
                name = rnd.Next().ToString("X8") + "-" + rnd.Next().ToString("X8") + ".ROS";
            } while (Directory.Exists(Path.Combine(rosterDir, name)) ||
                     File.Exists(Path.Combine(headerDir, name + ".header")));

            // The header: version, saved-game type and the display name.
            var header = new byte[328];
            PutBE32(header, 0, 1); PutBE32(header, 4, SavedGame);
            byte[] nameBytes = Encoding.BigEndianUnicode.GetBytes(displayName);
            // Cut at 254 bytes (127 characters) so the name cannot run into the file-name field at
            // 264; bytes 262–263 stay zero.
            Buffer.BlockCopy(nameBytes, 0, header, 8, Math.Min(nameBytes.Length, 254));
            // Then the roster's file name and the title id.
            byte[] inside = Encoding.ASCII.GetBytes(name);
            // At most 41 bytes; the 21-character name leaves the rest NUL.
            Buffer.BlockCopy(inside, 0, header, 264, Math.Min(inside.Length, 41));
            PutBE32(header, 320, TitleId);

            string fileDir = Path.Combine(rosterDir, name);
            Directory.CreateDirectory(fileDir);
            Directory.CreateDirectory(headerDir);
            File.WriteAllBytes(Path.Combine(fileDir, "SaveGame.dat"), r.Data);
            File.WriteAllBytes(Path.Combine(headerDir, name + ".header"), header);
            return fileDir;
        }

        static uint BE32(byte[] b, int o) { return ((uint)b[o] << 24) | ((uint)b[o + 1] << 16) | ((uint)b[o + 2] << 8) | b[o + 3]; }
        static void PutBE32(byte[] b, int o, uint v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }

        static int IndexOf(byte[] hay, byte[] needle) {
            // Returns the first match or -1, also -1 when the needle is longer than the data.
            for (int i = 0; i + needle.Length <= hay.Length; i++) {
                if (hay[i] != needle[0]) continue;
                int j = 1;
                while (j < needle.Length && hay[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }
    }
}
