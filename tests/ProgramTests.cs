/*
 * Each test drives the real program as a separate mono process and checks its exit code and full
 * standard output. Meanwhile a StandInRadio in this process answers on a pseudo-terminal whose
 * path the port command stores. A test gets its own temporary folder for the files it writes, also
 * given to the child as XDG_DATA_HOME. The tests rely on the port and model set by one run being
 * seen by the next run of the same test. Image holds the memory that both the expected output
 * shown and a write of the matching AppData correspond to, so read and write are checked against
 * one layout.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using StandIn;
using Xunit;

namespace SYNOVEX.Tests
{
    /// <summary>
    /// Runs SYNOVEX.exe under mono as a user does, against the stand-in radio run in this process.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        StandInRadio radio;

        public ProgramTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // Stop ends the Serve loop, which then closes both ends of the pseudo-terminal, before
            // the folder and its files are removed.
            if (radio != null) radio.Stop();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Channels and settings as the radio stores them: channel 1 with 67.0 and D023N,
        /// channel 2 empty, channel 3 with 131.8 and D754I, channel 4 with both tones off.
        /// </summary>
        static byte[] Image()
        {
            // Every byte not Put stays 0xff, the same fill a new StandInRadio memory starts with,
            // so a write into an untouched radio must leave exactly these bytes.
            byte[] memory = Enumerable.Repeat((byte)0xff, 0x300).ToArray();
            Put(memory, 0x10, 0x00, 0x25, 0x51, 0x43, 0x00, 0x00, 0x50, 0x44, 0x9e, 0x02, 0x13, 0x20, 0xb5, 0x0d);
            Put(memory, 0x30, 0x00, 0x50, 0x62, 0x40, 0x00, 0x50, 0x62, 0x40, 0x26, 0x05, 0xec, 0xa1, 0x40, 0x04);
            Put(memory, 0x40, 0x00, 0x00, 0x00, 0x46, 0x00, 0x00, 0x00, 0x46, 0xff, 0xff, 0xff, 0xff, 0x00, 0x00);
            Put(memory, 0x12f, 0xf5);
            Put(memory, 0x130, 0x0b, 0xff, 0x02, 0x03, 0x05, 0x24, 0x60);
            Put(memory, 0x17e, 0xf5, 0x7f);
            return memory;
        }

        static void Put(byte[] memory, int address, params byte[] bytes)
        {
            Array.Copy(bytes, 0, memory, address, bytes.Length);
        }

        /// <summary>
        /// Expected Show output for Image: channel 2 is missing because its RxFreq is empty, and
        /// lines end in \n as Console.WriteLine ends them on this platform.
        /// </summary>
        const string shown =
            "CH 1: RxFreq=435.12500 TxFreq=445.00000 Decoder=67.0 Encoder=D023N TxPower=1 BandWide=1 ScanAdd=1 BusyLock=3 Fhss=1 Scram=5 Compand=0 ScramSw=1\n" +
            "CH 3: RxFreq=406.25000 TxFreq=406.25000 Decoder=131.8 Encoder=D754I TxPower=0 BandWide=1 ScanAdd=1 BusyLock=0 Fhss=0 Scram=0 Compand=1 ScramSw=0\n" +
            "CH 4: RxFreq=460.00000 TxFreq=460.00000 Decoder=OFF Encoder=OFF TxPower=0 BandWide=0 ScanAdd=0 BusyLock=0 Fhss=0 Scram=0 Compand=0 ScramSw=0\n" +
            "Settings: Tot=10 KeySide1S=2 KeySide2S=3 Sql=5 VoxDelayTime=2 VoxLv=3 VoxSwitch=1 SaveMode=3 ScramActivated=1 Beep=0 VoiceSw=1 Roger=1 Nr=1 IndexModel=9\n";

        void StartRadio(byte band, byte[] memory, bool answering)
        {
            radio = new StandInRadio(band);
            Array.Copy(memory, radio.Memory, memory.Length);
            // Without Start nothing reads the pseudo-terminal, so the program's requests go
            // unanswered, which the no-answer test relies on.
            if (answering) radio.Start();
            // Every later Run in the test opens this terminal because the port setting persists
            // between runs.
            Assert.Equal(0, Run("port", radio.SlavePath).Item1);
        }

        Tuple<int, string> Run(params string[] args)
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            ProcessStartInfo info = new ProcessStartInfo("mono",
                string.Join(" ", new[] { Path.Combine(bin, "SYNOVEX.exe") }.Concat(args).Select(a => "\"" + a + "\"")));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(bin, "ptyshim.so");
            info.EnvironmentVariables["XDG_DATA_HOME"] = folder;
            using (Process process = Process.Start(info))
            {
                // The output is read to the end before WaitForExit, so a child writing more than
                // the pipe holds cannot block waiting on this process.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return Tuple.Create(process.ExitCode, output);
            }
        }

        string Save(AppData data)
        {
            string path = Path.Combine(folder, "saved.dat");
            using (FileStream file = File.Create(path))
            {
                // Saved with the same SaveToFile the read command uses, so show and write load it
                // as they would a file from a read.
                data.SaveToFile(file);
            }
            return path;
        }

        [Fact]
        public void ReadDecodesChannelsSettingsAndScanListIntoTheFileAndOutput()
        {
            StartRadio(StandInRadio.Band400_470, Image(), true);
            string path = Path.Combine(folder, "read.dat");

            Assert.Equal(Tuple.Create(0, shown + "Done.\n"), Run("read", path));

            AppData saved;
            using (FileStream file = File.OpenRead(path))
            {
                saved = AppData.CreatObjFromFile(file);
            }
            // Index 1 is channel 2, left empty in Image, which comes back with a null RxFreq.
            Assert.Equal("D023N", saved.ChannelInfos[0].Cts_dcs_encoder);
            Assert.Null(saved.ChannelInfos[1].RxFreq);
            Assert.Equal("D754I", saved.ChannelInfos[2].Cts_dcs_encoder);
            // Channel 16 must read as not in the scan list, matching ChannelInfos[15].ScanAdd = 0
            // in the write test.
            Assert.Equal(0, saved.ChannelInfos[15].ScanAdd);
            Assert.Equal(10, saved.Tot);
        }

        [Fact]
        public void WriteEncodesChannelsSettingsAndScanListAndLeavesAnEmptyChannelBlank()
        {
            AppData data = new AppData { Tot = 10, KeySide1S = 2, KeySide2S = 3, Sql = 5, VoxDelayTime = 2, VoxLv = 3,
                VoxSwitch = 1, SaveMode = 3, ScramActivated = 1, Beep = 0, VoiceSw = 1, Roger = 1, Nr = 1 };
            data.ChannelInfos[0] = new CHInfoData { RxFreq = "435.12500", TxFreq = "445.00000", Cts_dcs_decoder = "67.0",
                Cts_dcs_encoder = "D023N", BusyLock = 3, Fhss = 1, Scram = 5, ScramSw = 1 };
            // Channel 2 keeps no frequencies, but its ScanAdd is cleared so that the encoded scan
            // list matches Image.
            data.ChannelInfos[1].ScanAdd = 0;
            data.ChannelInfos[2] = new CHInfoData { RxFreq = "406.25000", TxFreq = "406.25000", Cts_dcs_decoder = "131.8",
                Cts_dcs_encoder = "D754I", TxPower = 0, Compand = 1 };
            data.ChannelInfos[3] = new CHInfoData { RxFreq = "460.00000", TxFreq = "460.00000", TxPower = 0, BandWide = 0, ScanAdd = 0 };
            data.ChannelInfos[15].ScanAdd = 0;
            // An empty array copies nothing, so the radio starts all 0xff and every byte the write
            // leaves must match Image.
            StartRadio(StandInRadio.Band400_470, new byte[0], true);

            // Write prints no channel list, only the result line.
            Assert.Equal(Tuple.Create(0, "Done.\n"), Run("write", Save(data)));
            Assert.Equal(Image(), radio.Memory);
        }

        [Fact]
        public void WriteWithANewPasswordStoresItAndReadsThenNeedIt()
        {
            StartRadio(StandInRadio.Band400_470, new byte[0], true);
            string path = Path.Combine(folder, "read.dat");

            // An empty PASSWORD keeps "1234" in the NEWPASSWORD position.
            Assert.Equal(Tuple.Create(0, "Done.\n"), Run("write", Save(new AppData()), "", "1234"));
            // The new password is expected as ASCII in the 16 bytes at 0x2f0, padded with 0xff.
            Assert.Equal(Encoding.ASCII.GetBytes("1234").Concat(Enumerable.Repeat((byte)0xff, 12)), radio.Memory.Skip(0x2f0).Take(16));
            // A password with two digits swapped is refused, and as with any failed read, no file
            // is written.
            Assert.Equal(Tuple.Create(1, "Password error: the radio refused the password.\n"), Run("read", path, "1243"));
            Assert.False(File.Exists(path));
            Assert.Equal(0, Run("read", path, "1234").Item1);
        }

        [Fact]
        public void ModelErrorNamesTheRadiosBandUntilTheModelMatches()
        {
            StartRadio(StandInRadio.Band350_400, new byte[0], true);
            string path = Path.Combine(folder, "read.dat");

            // The model setting is still unchanged in this test's folder, so the 350-400 MHz radio
            // is refused.
            Assert.Equal(Tuple.Create(1, "Model error: the radio is the 350-400 MHz model.\n"), Run("read", path));
            // Model 0 stands for 350-400 MHz, so after it the same read succeeds.
            Assert.Equal(0, Run("model", "0").Item1);
            Assert.Equal(0, Run("read", path).Item1);
        }

        [Fact]
        public void ShowListsASavedFileAndRefusesAnotherType()
        {
            AppData data = new AppData();
            // No radio is needed because show only loads the file; the unset tones print as OFF.
            data.ChannelInfos[0] = new CHInfoData { No = "1", RxFreq = "435.12500", TxFreq = "445.00000" };
            Tuple<int, string> shownFile = Run("show", Save(data));
            Assert.Equal(0, shownFile.Item1);
            Assert.StartsWith("CH 1: RxFreq=435.12500 TxFreq=445.00000 Decoder=OFF", shownFile.Item2);

            string other = Path.Combine(folder, "other.dat");
            using (FileStream file = File.Create(other))
            {
                // A valid serialized object of another type, which the loader rejects; Main's
                // catch turns that into the Error line and exit code 1.
                new BinaryFormatter().Serialize(file, new ArrayList());
            }
            Assert.Equal(Tuple.Create(1, "Error: Unexpected type: System.Collections.ArrayList\n"), Run("show", other));
        }

        [Fact]
        public void ReadOfARadioThatDoesNotAnswerFailsAndSavesNothing()
        {
            StartRadio(StandInRadio.Band400_470, new byte[0], false);
            string path = Path.Combine(folder, "read.dat");

            // With no Serve thread the session never gets a reply, and Report's default case names
            // that.
            Assert.Equal(Tuple.Create(1, "Failure: the radio did not answer.\n"), Run("read", path));
            Assert.False(File.Exists(path));
        }
    }
}
