/*
 * Tests roster import end to end through Wizard.Import and RosterImport. They build bare rosters,
 * zip files and Xbox 360 STFS packages byte by byte in a scratch folder, import them, and check
 * the save folders and header files that result. The constructor deletes the saves root before
 * every test, so each test starts with no profile folders. Refused files must leave that root
 * absent.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace Nhl2k8Setup {
    public class ImportTests {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own scratch folder.
        /// </summary>
        readonly string dir = Dialogs.Scratch();

        public ImportTests() {
            // Deleting the whole saves root lets RefusesWhatIsNotAnNhl2k8Roster show that nothing
            // was created. It also makes ProfileDir start from the default folder.
            if (Directory.Exists(RosterImport.SavesRoot())) Directory.Delete(RosterImport.SavesRoot(), true);
        }

        // A roster the importer accepts: the right size, holding the "DET52" marker.
        static byte[] Roster(int size, int seed) {
            var b = new byte[size];
            // The filler differs by seed, so rosters built with different seeds hold different
            // bytes. For example, seed 3 gives 0, 3, 6, … wrapping at 251.
            for (int i = 0; i < size; i++) b[i] = (byte)(i * seed % 251);
            Encoding.ASCII.GetBytes("DET52\0").CopyTo(b, 1000);
            return b;
        }

        // An Xbox 360 STFS package holding SaveGame.dat from block 1 on. With two hash
        // blocks a table, each run of 170 data blocks follows its two level-0 hash
        // blocks, and the two level-1 hash blocks follow the first run.
        static byte[] Package(uint titleId, uint contentType, string name, byte[] save) {
            const int Base = 0xA000;
            // Maps data block n to its file offset. For n=0 it gives Base+2*4096, past the first
            // two hash blocks. n=169 lands at position 171. n=170 skips the two level-1 and two
            // more level-0 hash blocks and lands at position 176.
            Func<int, int> block = n => Base + (n + (n / 170 + 1) * 2 + (n >= 170 ? 2 : 0)) * 4096;
            // Rounds up to whole blocks, so 200*4096-100 bytes needs 200 blocks.
            int blocks = (save.Length + 4095) / 4096;
            // The buffer ends where block(blocks+1) starts. The last save block is written at
            // block(blocks), so it fits.
            var b = new byte[block(blocks + 1)];
            Encoding.ASCII.GetBytes("CON ").CopyTo(b, 0);
            // Base goes at 0x340 and is also the offset block() counts from. The display name is
            // written as big-endian UTF-16.
            PutBE32(b, 0x340, Base);
            PutBE32(b, 836, contentType);
            PutBE32(b, 864, titleId);
            Encoding.BigEndianUnicode.GetBytes(name).CopyTo(b, 1041);
            b[0x379 + 3] = 1;                       // one file-table block: block 0
            int entry = block(0);
            Encoding.ASCII.GetBytes("SaveGame.dat").CopyTo(b, entry);
            b[entry + 0x28] = 0x40 | 12;            // one continuous run, name length
            // The count is stored in one byte, so this helper only builds packages of up to 255
            // blocks.
            b[entry + 0x29] = (byte)blocks;
            b[entry + 0x2F] = 1;                    // first block
            // The size lets the last block be partial: 3996 bytes for the 200*4096-100 roster.
            PutBE32(b, entry + 0x34, (uint)save.Length);
            for (int i = 0; i < blocks; i++)
                Buffer.BlockCopy(save, i * 4096, b, block(1 + i), Math.Min(4096, save.Length - i * 4096));
            return b;
        }

        /// <summary>
        /// Big-endian byte order: the most significant byte comes first, at offset o.
        /// </summary>
        static void PutBE32(byte[] b, int o, uint v) { for (int i = 0; i < 4; i++) b[o + i] = (byte)(v >> (24 - 8 * i)); }
        static uint BE32(byte[] b, int o) { return (uint)(b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]); }

        string Write(string name, byte[] data) {
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, data);
            return path;
        }

        // Each roster the message names holds the data, and its header says who it is.
        static void AssertImported(string message, string name, params byte[][] data) {
            // The message has a heading, then one part per roster separated by blank lines, so
            // there is one more part than rosters.
            string[] parts = message.Split(new[] { "\r\n\r\n" }, StringSplitOptions.None);
            Assert.Equal(data.Length + 1, parts.Length);
            // Imports land in the default profile because the constructor emptied the saves root.
            string game = Path.Combine(RosterImport.SavesRoot(), "B13EBABEBABEBABE", "54540809");
            for (int i = 0; i < data.Length; i++) {
                string[] lines = parts[i + 1].Split(new[] { "\r\n" }, StringSplitOptions.None);
                Assert.StartsWith(name + " (", lines[0]);
                string file = Path.GetFileName(lines[1]);
                // Each line names a folder whose name is two groups of eight uppercase hex digits
                // plus .ROS, and that folder holds SaveGame.dat.
                Assert.Matches("^[0-9A-F]{8}-[0-9A-F]{8}\\.ROS$", file);
                Assert.Equal(Path.Combine(game, "00000001", file), lines[1]);
                Assert.Equal(data[i], File.ReadAllBytes(Path.Combine(lines[1], "SaveGame.dat")));

                // Each roster also gets a 328-byte header. It holds two big-endian 1s, the
                // zero-terminated UTF-16BE name from offset 8, the zero-terminated ASCII folder
                // name from 264, and the id at 320.
                byte[] h = File.ReadAllBytes(Path.Combine(game, "Headers", "00000001", file + ".header"));
                Assert.Equal(328, h.Length);
                Assert.Equal(1u, BE32(h, 0));
                Assert.Equal(1u, BE32(h, 4));
                Assert.Equal(name + "\0", Encoding.BigEndianUnicode.GetString(h, 8, name.Length * 2 + 2));
                Assert.Equal(file + "\0", Encoding.ASCII.GetString(h, 264, file.Length + 1));
                Assert.Equal(0x54540809u, BE32(h, 320));
            }
        }

        [Fact]
        public void ImportsBareZippedAndPackagedRosters() {
            byte[] bare = Roster(600 * 1024, 3);
            // The leading space, the underscore and the ! are cleaned away, which leaves My Team.
            AssertImported(Wizard.Import(Write("Team.ROS", bare), " My_Team!"), "My Team", bare);

            byte[] first = Roster(520 * 1024, 5), second = Roster(700 * 1024, 7);
            string zip = Path.Combine(dir, "Two Rosters.zip");
            using (var z = ZipFile.Open(zip, ZipArchiveMode.Create)) {
                using (var s = z.CreateEntry("a/First.ROS").Open()) s.Write(first, 0, first.Length);
                z.CreateEntry("readme.txt");
                using (var s = z.CreateEntry("SaveGame.dat").Open()) s.Write(second, 0, second.Length);
            }
            // "?!" cleans to nothing, so both rosters take the zip's own name. readme.txt yields
            // no roster, and the other two entries come in zip order.
            AssertImported(Wizard.Import(zip, "?!"), "Two Rosters", first, second);

            // Reading these 200 blocks has to step over the four hash blocks that block() puts
            // before data block 170.
            byte[] packed = Roster(200 * 4096 - 100, 11);   // runs past data block 0xAA
            // An empty typed name falls back to the name stored in the package.
            AssertImported(Wizard.Import(Write("0123ABCD-4567EF01", Package(0x54540809, 1, "Rangers 2008", packed)), ""), "Rangers 2008", packed);
        }

        [Fact]
        public void RefusesWhatIsNotAnNhl2k8Roster() {
            byte[] roster = Roster(600 * 1024, 3);
            byte[] cut = Package(0x54540809, 1, "Cut", roster);
            // Removes the last two data blocks, so the save's recorded size runs past the end of
            // the file.
            Array.Resize(ref cut, cut.Length - 8192);
            var refused = new[] {
                Tuple.Create(Path.Combine(dir, "rosters.rar"), "Unpack it first"),
                Tuple.Create(Write("Small.ROS", Roster(100 * 1024, 3)), "wrong size"),
                Tuple.Create(Write("Other", Package(0x4D5307E6, 1, "Other", roster)), "a save from a different game"),
                Tuple.Create(Write("Profile", Package(0x54540809, 2, "Profile", roster)), "is not a saved-game file"),
                Tuple.Create(Write("Cut", cut), "is cut short"),
            };
            // Every refusal must throw before anything is written, which the check below confirms.
            foreach (var r in refused)
                Assert.Contains(r.Item2, Assert.ThrowsAny<Exception>(() => Wizard.Import(r.Item1, "")).Message);
            Assert.False(Directory.Exists(RosterImport.SavesRoot()));
        }

        [Fact]
        public void NamesAndProfilesFollowTheRules() {
            byte[] roster = Roster(600 * 1024, 3);
            // A package named Roster and a bare SaveGame.dat both get the display name Imported
            // Roster.
            Assert.Equal("Imported Roster", RosterImport.Load(Write("0123ABCD-4567EF01", Package(0x54540809, 1, "Roster", roster)))[0].DisplayName);
            Assert.Equal("Imported Roster", RosterImport.Load(Write("SaveGame.dat", roster))[0].DisplayName);
            // Underscores and runs of spaces become single spaces, parentheses and ! are dropped,
            // and apostrophes and dots are kept.
            Assert.Equal("Leafs 08 O'Neil Jr.", RosterImport.CleanName("  Leafs__08  O'Neil (Jr.)!"));
            // The cleaned name is cut to 23 characters.
            Assert.Equal("Abcdefghijklmnopqrstuvw", RosterImport.CleanName("Abcdefghijklmnopqrstuvw xyz"));

            string root = RosterImport.SavesRoot();
            Assert.Equal(Path.Combine(root, "B13EBABEBABEBABE"), RosterImport.ProfileDir());
            // A folder without the 54540809 subfolder, or whose name is not hex, is passed over,
            // and the hex-named folder that has the subfolder is chosen.
            Directory.CreateDirectory(Path.Combine(root, "0000000000000000"));
            Directory.CreateDirectory(Path.Combine(root, "NOTAPROFILE00000", "54540809"));
            Directory.CreateDirectory(Path.Combine(root, "E0000123456789AB", "54540809"));
            Assert.Equal(Path.Combine(root, "E0000123456789AB"), RosterImport.ProfileDir());
            Directory.CreateDirectory(Path.Combine(root, "B13EBABEBABEBABE", "54540809"));
            // Once the default folder has the subfolder too, it is chosen again.
            Assert.Equal(Path.Combine(root, "B13EBABEBABEBABE"), RosterImport.ProfileDir());
        }
    }
}
