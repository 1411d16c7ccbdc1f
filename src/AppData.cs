/*
 * Holds a set of integer settings and a fixed table of per-channel records, and writes or reads
 * that whole graph as one binary blob through BinaryFormatter. SaveToFile serializes the AppData
 * instance along with its ChannelInfos array, and CreatObjFromFile reads it back while
 * AppDataBinder limits which type names the formatter may resolve. The caller supplies and owns
 * the stream in both directions. Because the formatter records fields by name, the field layout of
 * AppData and CHInfoData is effectively the saved format.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;

namespace SYNOVEX
{
    /// <summary>
    /// BinaryFormatter only accepts types marked this way; without the attribute, Serialize throws
    /// SerializationException.
    /// </summary>
    [Serializable]
    public class AppData
    {
        /// <summary>
        /// Starts with 100 entries (20 rows of 5). Each is a distinct CHInfoData with its own
        /// defaults, so no slot is null after construction. After CreatObjFromFile, the array's
        /// length and contents come from the stream instead.
        /// </summary>
        public CHInfoData[] ChannelInfos = new CHInfoData[]{
            new CHInfoData(),new CHInfoData(),new CHInfoData(),new CHInfoData(),new CHInfoData(),
            new CHInfoData(),new CHInfoData(),new CHInfoData(),new CHInfoData(),new CHInfoData(),
            new CHInfoData(),new CHInfoData(),new CHInfoData(),new CHInfoData(),new CHInfoData(),
            new CHInfoData(),new CHInfoData(),new CHInfoData(),new CHInfoData(),new CHInfoData(),
            new CHInfoData(),new CHInfoData(),new CHInfoData(),new CHInfoData(),new CHInfoData(),
            new CHInfoData(),new CHInfoData(),new CHInfoData(),new CHInfoData(),new CHInfoData(),
            new CHInfoData(),new CHInfoData(),new CHInfoData(),new CHInfoData(),new CHInfoData(),
            new CHInfoData(),new CHInfoData(),new CHInfoData(),new CHInfoData(),new CHInfoData(),
            new CHInfoData(),new CHInfoData(),new CHInfoData(),new CHInfoData(),new CHInfoData(),
            new CHInfoData(),new CHInfoData(),new CHInfoData(),new CHInfoData(),new CHInfoData(),
            new CHInfoData(),new CHInfoData(),new CHInfoData(),new CHInfoData(),new CHInfoData(),
            new CHInfoData(),new CHInfoData(),new CHInfoData(),new CHInfoData(),new CHInfoData(),
            new CHInfoData(),new CHInfoData(),new CHInfoData(),new CHInfoData(),new CHInfoData(),
            new CHInfoData(),new CHInfoData(),new CHInfoData(),new CHInfoData(),new CHInfoData(),
            new CHInfoData(),new CHInfoData(),new CHInfoData(),new CHInfoData(),new CHInfoData(),
            new CHInfoData(),new CHInfoData(),new CHInfoData(),new CHInfoData(),new CHInfoData(),
            new CHInfoData(),new CHInfoData(),new CHInfoData(),new CHInfoData(),new CHInfoData(),
            new CHInfoData(),new CHInfoData(),new CHInfoData(),new CHInfoData(),new CHInfoData(),
            new CHInfoData(),new CHInfoData(),new CHInfoData(),new CHInfoData(),new CHInfoData(),
            new CHInfoData(),new CHInfoData(),new CHInfoData(),new CHInfoData(),new CHInfoData(),
        };

        /// <summary>
        /// Initializers like this set defaults only for newly constructed objects. A deserialized
        /// instance takes its values from the stream, because BinaryFormatter does not run
        /// constructors or field initializers.
        /// </summary>
        private int tot = 5;
        public int Tot
        {
            get { return tot; }
            set { tot = value; }
        }

        private int keySide1S = 1;
        public int KeySide1S
        {
            get { return keySide1S; }
            set { keySide1S = value; }
        }

        private int keySide2S = 4;
        public int KeySide2S
        {
            get { return keySide2S; }
            set { keySide2S = value; }
        }

        private int sql = 3;
        public int Sql
        {
            get { return sql; }
            set { sql = value; }
        }


        private int voxDelayTime = 0;
        public int VoxDelayTime
        {
            get { return voxDelayTime; }
            set { voxDelayTime = value; }
        }


        private int voxLv = 0;
        public int VoxLv
        {
            get { return voxLv; }
            set { voxLv = value; }
        }

        private int voxSwitch = 0;
        public int VoxSwitch
        {
            get { return voxSwitch; }
            set { voxSwitch = value; }
        }

        private int saveMode = 1;
        public int SaveMode
        {
            get { return saveMode; }
            set { saveMode = value; }
        }

        private int scramActivated = 0;
        public int ScramActivated
        {
            get { return scramActivated; }
            set { scramActivated = value; }
        }

        private int beep = 1;
        public int Beep
        {
            get { return beep; }
            set { beep = value; }
        }

        private int voiceSw = 1;
        public int VoiceSw
        {
            get { return voiceSw; }
            set { voiceSw = value; }
        }

        private int roger = 0;
        public int Roger
        {
            get { return roger; }
            set { roger = value; }
        }

        private int nr = 0;
        public int Nr
        {
            get { return nr; }
            set { nr = value; }
        }

       

        private int indexModel = 9;
        public int IndexModel
        {
            get { return indexModel; }
            set { indexModel = value; }
        }

          /// <summary>
        /// Save obj to File
        /// </summary>
        public void SaveToFile(Stream s)
        {
            // Writes the full object graph, including private backing fields and every CHInfoData
            // in ChannelInfos, starting at the stream's current position. The stream is not closed
            // here.
            BinaryFormatter bFormatter = new BinaryFormatter();
            bFormatter.Serialize(s, this);
        }

        /// <summary>
        /// Creat obj from File
        /// </summary>
        public static AppData CreatObjFromFile(Stream s)
        {
            // Reading reuses the same formatter type, but unlike saving it installs a binder that
            // decides what each serialized type name maps to.
            BinaryFormatter bFormatter = new BinaryFormatter();
            // Every type name in the stream passes through AppDataBinder, so a stream naming any
            // type other than the three it lists fails with SerializationException.
            bFormatter.Binder = new AppDataBinder();
            // The cast throws InvalidCastException if the root object is a CHInfoData or a
            // CHInfoData[] rather than an AppData, since the binder admits those types too.
            return (AppData)bFormatter.Deserialize(s);
        }
    }

    /// <summary>
    /// Matches on the full type name alone and ignores assemblyName, so these names resolve to this
    /// assembly's types whatever assembly the stream recorded.
    /// </summary>
    sealed class AppDataBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            if (typeName == typeof(AppData).FullName) return typeof(AppData);
            if (typeName == typeof(CHInfoData).FullName) return typeof(CHInfoData);
            if (typeName == typeof(CHInfoData[]).FullName) return typeof(CHInfoData[]);
            // Any other name stops deserialization here, including the same class name under a
            // different namespace.
            throw new SerializationException("Unexpected type: " + typeName);
        }
    }

    /// <summary>
    /// One channel record. Its fields are stored by name, so renaming or removing one changes which
    /// saved streams can be read back into it.
    /// </summary>
    [Serializable]
    public class CHInfoData
    {
        private string no = "";
        public string No
        {
            get { return no; }
            set { no = value; }
        }

        private string rxFreq = "";
        public string RxFreq
        {
            get { return rxFreq; }
            set { rxFreq = value; }
        }

        private string txFreq = "";
        public string TxFreq
        {
            get { return txFreq; }
            set { txFreq = value; }
        }

        /// <summary>
        /// Both code fields default to the string "OFF", unlike the number and frequency fields
        /// above, which start empty.
        /// </summary>
        private string cts_dcs_decoder = "OFF";
        public string Cts_dcs_decoder
        {
            get { return cts_dcs_decoder; }
            set { cts_dcs_decoder = value; }
        }

        private string cts_dcs_encoder = "OFF";
        public string Cts_dcs_encoder
        {
            get { return cts_dcs_encoder; }
            set { cts_dcs_encoder = value; }
        }

        /// <summary>
        /// Like every setter in these classes, this one stores any int it is given without checking
        /// its range.
        /// </summary>
        private int txPower = 1;
        public int TxPower
        {
            get { return txPower; }
            set { txPower = value; }
        }

        private int bandWide = 1;
        public int BandWide
        {
            get { return bandWide; }
            set { bandWide = value; }
        }

        private int scanAdd = 1;
        public int ScanAdd
        {
            get { return scanAdd; }
            set { scanAdd = value; }
        }

        private int busyLock = 0;
        public int BusyLock
        {
            get { return busyLock; }
            set { busyLock = value; }
        }

        private int fhss = 0;
        public int Fhss
        {
            get { return fhss; }
            set { fhss = value; }
        }
        private int scram = 0;
        public int Scram
        {
            get { return scram; }
            set { scram = value; }
        }

        private int compand = 0;
        public int Compand
        {
            get { return compand; }
            set { compand = value; }
        }
        private int scramSw = 0;
        public int ScramSw
        {
            get { return scramSw; }
            set { scramSw = value; }
        }
    }
}
