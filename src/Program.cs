/*
 * Parses one command line into a single action: port and model store a setting that later runs
 * reuse, read and write open the stored serial port and run one WriFreq session, and show prints a
 * saved file. Run picks the action by the first argument and the argument count, and anything else
 * prints the usage text with exit code 1. Report turns a session's result into its message and
 * exit code. Main turns any exception thrown along the way into one "Error:" line and exit code 1,
 * from a number that will not parse to a port that will not open.
 */
using System;
using System.IO;
using System.IO.Ports;

namespace SYNOVEX
{
    /// <summary>
    /// The console start: each typed command sets a setting, or opens the saved port and runs one
    /// WriFreq session, or opens a saved file.
    /// </summary>
    class Program
    {
        const string usage =
            "Usage: SYNOVEX.exe port NAME\n" +
            "       SYNOVEX.exe model N          (0: 350-400 MHz, other: 400-470 MHz)\n" +
            "       SYNOVEX.exe read FILE [PASSWORD]\n" +
            "       SYNOVEX.exe show FILE\n" +
            "       SYNOVEX.exe write FILE [PASSWORD [NEWPASSWORD]]";

        static int Main(string[] args)
        {
            try
            {
                // Any exception from Run ends here as one line with exit code 1, such as int.Parse
                // on text or a file holding another type.
                return Run(args);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                return 1;
            }
        }

        static int Run(string[] args)
        {
            string command = args.Length > 0 ? args[0] : "";
            if (command == "port" && args.Length == 2)
            {
                Properties.Settings.Default.port = args[1];
                Properties.Settings.Default.Save();
                Console.WriteLine("Port set to " + args[1] + ".");
                return 0;
            }
            if (command == "model" && args.Length == 2)
            {
                // Any value but 0 counts as the 400-470 MHz model, so "model 5" is stored as 5 and
                // announced as 400-470.
                int model = int.Parse(args[1]);
                Properties.Settings.Default.indexModel = model;
                Properties.Settings.Default.Save();
                Console.WriteLine("Model set to " + model + " (" + (model == 0 ? "350-400" : "400-470") + " MHz).");
                return 0;
            }
            if (command == "read" && args.Length >= 2 && args.Length <= 3)
            {
                SerialPort port = OpenPort();
                // OpenPort has already printed the reason when it returns null.
                if (port == null) return 1;
                WriFreq wriFreq = new WriFreq(port, args.Length > 2 ? args[2] : "");
                WRIFREQ_RESULT result = wriFreq.DoIt();
                // The file is created only on success, so a refused password or a silent radio
                // leaves nothing at the path.
                if (result == WRIFREQ_RESULT.SUCCESS)
                {
                    using (FileStream file = File.Create(args[1]))
                    {
                        wriFreq.BufForAppData.SaveToFile(file);
                    }
                    Show(wriFreq.BufForAppData);
                }
                return Report(result);
            }
            if (command == "show" && args.Length == 2)
            {
                Show(Open(args[1]));
                return 0;
            }
            if (command == "write" && args.Length >= 2 && args.Length <= 4)
            {
                // The file is loaded before the port is opened, so an unreadable or wrong file
                // fails without contacting the radio.
                AppData data = Open(args[1]);
                SerialPort port = OpenPort();
                if (port == null) return 1;
                string oldPassword = args.Length > 2 ? args[2] : "";
                string newPassword = args.Length > 3 ? args[3] : "";
                // The last argument is true only when NEWPASSWORD is given; an empty PASSWORD
                // keeps the positions, e.g. write FILE "" 1234.
                return Report(new WriFreq(port, data, oldPassword, newPassword, args.Length > 3).DoIt());
            }
            Console.WriteLine(usage);
            return 1;
        }

        static SerialPort OpenPort()
        {
            string name = Properties.Settings.Default.port;
            if (string.IsNullOrEmpty(name))
            {
                Console.WriteLine("No serial port set: run 'SYNOVEX.exe port NAME' first.");
                return null;
            }
            // Fixed line settings of 9600 baud, no parity, 8 data bits and one stop bit; if Open
            // throws, Main reports it.
            SerialPort port = new SerialPort(name, 9600, Parity.None, 8, StopBits.One);
            port.Open();
            return port;
        }

        static AppData Open(string path)
        {
            using (FileStream file = File.OpenRead(path))
            {
                return AppData.CreatObjFromFile(file);
            }
        }

        static int Report(WRIFREQ_RESULT result)
        {
            switch (result)
            {
                case WRIFREQ_RESULT.SUCCESS:
                    Console.WriteLine("Done.");
                    return 0;
                case WRIFREQ_RESULT.PASSWORD_ERROR:
                    Console.WriteLine("Password error: the radio refused the password.");
                    break;
                case WRIFREQ_RESULT.MODEL_ERROR_400_470M:
                    Console.WriteLine("Model error: the radio is the 400-470 MHz model.");
                    break;
                case WRIFREQ_RESULT.MODEL_ERROR_350_400M:
                    Console.WriteLine("Model error: the radio is the 350-400 MHz model.");
                    break;
                // Any other result is reported as no answer, such as a session in which the radio
                // never replied.
                default:
                    Console.WriteLine("Failure: the radio did not answer.");
                    break;
            }
            return 1;
        }

        static void Show(AppData data)
        {
            foreach (CHInfoData ch in data.ChannelInfos)
            {
                // Channels with no receive frequency count as empty and are left out, so the
                // numbers can skip, e.g. CH 1 then CH 3.
                if (string.IsNullOrEmpty(ch.RxFreq)) continue;
                Console.WriteLine("CH " + ch.No + ": RxFreq=" + ch.RxFreq + " TxFreq=" + ch.TxFreq +
                    " Decoder=" + ch.Cts_dcs_decoder + " Encoder=" + ch.Cts_dcs_encoder +
                    " TxPower=" + ch.TxPower + " BandWide=" + ch.BandWide + " ScanAdd=" + ch.ScanAdd +
                    " BusyLock=" + ch.BusyLock + " Fhss=" + ch.Fhss + " Scram=" + ch.Scram +
                    " Compand=" + ch.Compand + " ScramSw=" + ch.ScramSw);
            }
            // The settings line is printed even when every channel was skipped.
            Console.WriteLine("Settings: Tot=" + data.Tot + " KeySide1S=" + data.KeySide1S + " KeySide2S=" + data.KeySide2S +
                " Sql=" + data.Sql + " VoxDelayTime=" + data.VoxDelayTime + " VoxLv=" + data.VoxLv +
                " VoxSwitch=" + data.VoxSwitch + " SaveMode=" + data.SaveMode + " ScramActivated=" + data.ScramActivated +
                " Beep=" + data.Beep + " VoiceSw=" + data.VoiceSw + " Roger=" + data.Roger + " Nr=" + data.Nr +
                " IndexModel=" + data.IndexModel);
        }
    }
}
