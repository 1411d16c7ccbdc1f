/*
 * Drives a blocking serial-port session with a radio that either reads its memory into an AppData
 * or writes an AppData back to it. The constructor picks read or write; DoIt runs HandShake and
 * then ReadCHData or WriteCHData, and closes the port on every return and on exception. Each phase
 * is a polling loop over the shared state field: send a frame, then wait until enough bytes are
 * buffered. A 100 ms timer counts timeForRetry down and raises flagRetry, and a loop gives up
 * after five expired countdowns. Memory moves in 16-byte blocks addressed by eepAddr, and the
 * *_StrToHex and *_HexToStr helpers convert between block bytes and the channel and setting
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SYNOVEX
{
    /// <summary>
    /// Set only by the constructors; DoIt uses it to choose the data phase, and HandShake uses it
    /// to choose the first state of that phase.
    /// </summary>
    public enum OPERATION_TYPE
    {
        READ,
        WRITE,
    }

    /// <summary>
    /// HandShake moves through steps 1, 2, 3, 6 and 7. The read loop cycles ReadStep1 to ReadStep3
    /// once per 16-byte block, and the write loop alternates WriteStep1 and WriteStep2.
    /// </summary>
    public enum STATE
    {
        HandShakeStep1,
        HandShakeStep2,
        HandShakeStep3,
        HandShakeStep4,
        HandShakeStep5,
        HandShakeStep6,
        HandShakeStep7,
        ReadStep1,
        ReadStep2,
        ReadStep3,
        WriteStep1,
        WriteStep2,
    }

    /// <summary>
    /// GetTypeOfSubaudio_HexToStr picks the type from bit 0x20 of the high byte of a two-byte tone
    /// field.
    /// </summary>
    enum SUBAUDIO_TYPE
    {
        CTCSS,
        CDCSS,
    }

    /// <summary>
    /// DoIt returns this. HandShake chooses between the two model errors from byte 6 of the radio's
    /// handshake reply.
    /// </summary>
    public enum WRIFREQ_RESULT
    {
        PASSWORD_ERROR,
        MODEL_ERROR_400_470M,
        MODEL_ERROR_350_400M,
        FAILURE,
        SUCCESS,
    }

    /// <summary>
    /// DoIt resets state but not eepAddr or numOfChannel, so a run continues from whatever values
    /// those fields already hold. A fresh instance starts at block 0x00 and channel index 0.
    /// </summary>
    class WriFreq
    {
        /// <summary>
        /// Fixed at construction and never changed afterwards.
        /// </summary>
        OPERATION_TYPE op;
        System.IO.Ports.SerialPort sP;
        /// <summary>
        /// A System.Timers.Timer raises Elapsed on a thread-pool thread. Its handler changes
        /// timeForRetry, flagRetry and timesOfRetry while the polling loops read them.
        /// </summary>
        System.Timers.Timer timer;
        /// <summary>
        /// Public so callers can watch progress. DoIt sets it back to HandShakeStep1 before each
        /// run.
        /// </summary>
        public STATE state = STATE.HandShakeStep1;
        /// <summary>
        /// Sent in HandShakeStep1, and sent again when a countdown expires while waiting in
        /// HandShakeStep2.
        /// </summary>
        byte[] hSTable1 = new byte[] { 0x50, 0x47, 0x38, 0x31, 0x30, 0x30, 0x4e };
        /// <summary>
        /// The expected handshake reply. HandShake overwrites byte 6 from the model setting, and
        /// only bytes 0, 2 and 6 are compared.
        /// </summary>
        byte[] hSTable2 = new byte[] { 0x50, 0x33, 0x32, 0x30, 0x37, 0x73, 0xf8, 0xff };
        /// <summary>
        /// Keeps every polling loop running. DoIt sets it, and each phase clears it before it ends
        /// the session.
        /// </summary>
        public bool flagTransmitting = false;
        /// <summary>
        /// Set by Timer_Elapsed when the countdown reaches zero. A loop that sees it either rearms
        /// the countdown or gives up.
        /// </summary>
        bool flagRetry = false;
        /// <summary>
        /// Counts expired countdowns. It is reset to zero whenever a step makes progress, and a
        /// value of five ends the phase as a failure.
        /// </summary>
        byte timesOfRetry = 0;
        /// <summary>
        /// The countdown is in 100 ms timer ticks. A value of 5 gives about 500 ms for the
        /// handshake and read steps; the write phase uses 20, about 2 s.
        /// </summary>
        byte timeForRetry = 5;
        /// <summary>
        /// Holds incoming replies and is also reused as a one-byte send buffer for single-byte
        /// acknowledgements such as 0x06.
        /// </summary>
        byte[] bufForData = new byte[128];
        /// <summary>
        /// Address of the current 16-byte block. The read and write loops advance it by 16 and
        /// place it big-endian in bytes 1 and 2 of each command frame. Blocks 0x10 to 0x110 hold
        /// channels, 0x120, 0x130 and 0x170 hold settings, and 0x2f0 holds the password.
        /// </summary>
        public ushort eepAddr = 0x00;
        /// <summary>
        /// The read constructor fills this from the radio, and the write constructor takes the
        /// caller's data to send.
        /// </summary>
        public AppData BufForAppData = new AppData();
        /// <summary>
        /// Compared with the password bytes the radio returns in HandShakeStep7. An empty string
        /// means the radio must have no password.
        /// </summary>
        string oldPwd = "";
        /// <summary>
        /// Written to block 0x2f0 only when modifyPwd is true.
        /// </summary>
        string newPwd = "";
        bool modifyPwd = false;
        /// <summary>
        /// Index into ChannelInfos. It rises by one for each channel block, whether that block is
        /// read or written, so channel n lines up with block 0x10 + 16n.
        /// </summary>
        int numOfChannel = 0;

        /// <summary>
        /// Read session: BufForAppData starts empty and the read phase fills it.
        /// </summary>
        public WriFreq(System.IO.Ports.SerialPort sP, string oldPassword)
        {
            op = OPERATION_TYPE.READ;
            this.sP = sP;
            BufForAppData = new AppData();
            oldPwd = oldPassword;
            TimerInit();
        }

        /// <summary>
        /// Write session. The caller's AppData is used directly, and the read phase also sets its
        /// IndexModel field.
        /// </summary>
        public WriFreq(System.IO.Ports.SerialPort sP, AppData data, string oldPassword, string newPassword, bool modifyPassword)
        {
            op = OPERATION_TYPE.WRITE;
            this.sP = sP;
            BufForAppData = data;
            oldPwd = oldPassword;
            newPwd = newPassword;
            modifyPwd = modifyPassword;
            TimerInit();
        }

        /// <summary>
        /// AutoReset with Enabled set means the countdown starts ticking every 100 ms as soon as
        /// the object is built, before DoIt is called.
        /// </summary>
        void TimerInit()
        {
            timer = new System.Timers.Timer();
            timer.Interval = 100;
            timer.Elapsed += Timer_Elapsed;
            timer.AutoReset = true;
            timer.Enabled = true;
        }

        /// <summary>
        /// Blocks until the session ends. Nothing here opens sP, so the caller must open it first.
        /// The port is closed on each result and before any exception is rethrown, so an instance
        /// is good for one session on that port.
        /// </summary>
        public WRIFREQ_RESULT DoIt()
        {
            flagTransmitting = true;
            state = STATE.HandShakeStep1;
            try
            {
                WRIFREQ_RESULT result = HandShake();
            
                if (result == WRIFREQ_RESULT.SUCCESS)
                {
                    if (op == OPERATION_TYPE.READ)
                    {
                        if (ReadCHData())
                        {
                            sP.Close();
                            return WRIFREQ_RESULT.SUCCESS;
                        }
                        else
                        {
                            sP.Close();
                            return WRIFREQ_RESULT.FAILURE;
                        }
                    }
                    else
                    {
                        if (WriteCHData())
                        {
                            sP.Close();
                            return WRIFREQ_RESULT.SUCCESS;
                        }
                        else
                        {
                            sP.Close();
                            return WRIFREQ_RESULT.FAILURE;
                        }
                    }
                }
                else
                {
                    sP.Close();
                    return result;
                }
            }
            catch
            {
                timer.Stop();
                sP.Close();
                throw;
            }
        }

        /// <summary>
        /// Gets the radio talking and checks its model and password. The radio must answer hSTable1
        /// with 0x06; the code then sends 0x02, checks an 8-byte identity reply and sends 0x06.
        /// After another 0x06 it reads the password block and compares it with oldPwd. On success
        /// it leaves state at the first step of the data phase.
        /// </summary>
        WRIFREQ_RESULT HandShake()
        {
            // Uses the same layout as cmdRead: command byte, big-endian address, length 0x10. It
            // addresses block 0x2f0, the block WriteCHData writes the new password into.
            byte[] funPwd = { 0x52, 0x02, 0xf0, 0x10 };                                                        //功能区映像密码
            // A setting of 0 expects 0xf0 in byte 6 of the identity reply, and any other value
            // expects 0xf8; the default of 9 expects 0xf8.
            int indexModel = Properties.Settings.Default.indexModel;
            if (indexModel == 0)
            {
                hSTable2[6] = 0xf0;
            }
            else
            {
                hSTable2[6] = 0xf8;
            }
            while (flagTransmitting)
            {
                // With no expired countdown pending, the current state is advanced. The else
                // branch handles timeouts.
                if (flagRetry == false)
                {
                    switch (state)
                    {
                        case STATE.HandShakeStep1:
                            timeForRetry = 5;
                            timesOfRetry = 0;
                            state = STATE.HandShakeStep2;
                            sP.Write(hSTable1, 0, hSTable1.Length);
                            timer.Start();
                            break;
                        case STATE.HandShakeStep2:
                            // A byte other than 0x06 is read and dropped. The state stays the
                            // same, so a wrong byte simply waits for the next byte or for a
                            // timeout.
                            if (sP.BytesToRead >= 1)
                            {
                                sP.Read(bufForData, 0, 1);
                                if (bufForData[0] == 0x06)
                                {
                                    timeForRetry = 5;
                                    timesOfRetry = 0;
                                    flagRetry = false;
                                    bufForData[0] = 0x02;
                                    sP.Write(bufForData, 0, 1);
                                    state = STATE.HandShakeStep3;
                                }
                            }
                            break;
                        case STATE.HandShakeStep3:
                            // Waits for at least the 8 bytes of the identity reply, then reads
                            // everything buffered so no extra bytes remain for the next step.
                            if (sP.BytesToRead >= hSTable2.Length)
                            {
                                sP.Read(bufForData, 0, sP.BytesToRead);
                                if (bufForData[0] == hSTable2[0] && bufForData[2] == hSTable2[2] && bufForData[6] == hSTable2[6])
                                {
                                    timeForRetry = 5;
                                    timesOfRetry = 0;
                                    flagRetry = false;
                                    bufForData[0] = 0x06;
                                    sP.Write(bufForData, 0, 1);
                                    state = STATE.HandShakeStep6;
                                }
                                else
                                {
                                    timer.Stop();
                                    flagTransmitting = false;
                                    // Example: with indexModel 0 the code expects 0xf0. A reply
                                    // whose byte 6 is 0xf8 returns MODEL_ERROR_400_470M. Any other
                                    // mismatch, including one only in byte 0 or byte 2, returns
                                    // MODEL_ERROR_350_400M.
                                    if (bufForData[6] == 0xf8)
                                        return WRIFREQ_RESULT.MODEL_ERROR_400_470M;
                                    else
                                        return WRIFREQ_RESULT.MODEL_ERROR_350_400M;
                                }
                            }
                            break;
                        case STATE.HandShakeStep6:
                            if (sP.BytesToRead >= 1)
                            {
                                sP.Read(bufForData, 0, 1);
                                if (bufForData[0] == 0x06)
                                {
                                    timeForRetry = 5;
                                    timesOfRetry = 0;
                                    flagRetry = false;
                                    sP.Write(funPwd, 0, funPwd.Length);
                                    state = STATE.HandShakeStep7;
                                }
                            }
                            break;
                        case STATE.HandShakeStep7:
                            // The reply is 20 bytes: a 4-byte header, then 16 data bytes. The
                            // password sits in data bytes 0 to 5, which are buffer bytes 4 to 9,
                            // and unused positions are 0xff.
                            if (sP.BytesToRead >= 20)
                            {
                                sP.Read(bufForData, 0, 20);
                                flagRetry = false;
                                timeForRetry = 5;
                                timesOfRetry = 0;
                                timer.Stop();
                                int pwdLength = 0;
                                // Counts the non-0xff bytes among the six positions. Example:
                                // '1','2','3',ff,ff,ff gives a length of 3, so oldPwd must be
                                // exactly "123".
                                for (int i = 0; i < 6; i++)
                                {
                                    if (bufForData[4 + i] != 0xff) pwdLength++;
                                }
                                // An empty oldPwd passes only when all six positions are 0xff.
                                if (oldPwd == "")
                                {
                                    if (pwdLength != 0)
                                    {
                                        timer.Stop();
                                        flagTransmitting = false;
                                        return WRIFREQ_RESULT.PASSWORD_ERROR;
                                    }
                                }
                                else
                                {
                                    if (pwdLength != oldPwd.Length)
                                    {
                                        timer.Stop();
                                        flagTransmitting = false;
                                        return WRIFREQ_RESULT.PASSWORD_ERROR;
                                    }
                                    // Compares the first pwdLength stored bytes with oldPwd's
                                    // ASCII bytes, one position at a time.
                                    byte[] bytePwd = Encoding.ASCII.GetBytes(oldPwd);
                                    for (int i = 0; i < pwdLength; i++)
                                    {
                                        if (bufForData[4 + i] != bytePwd[i])
                                        {
                                            timer.Stop();
                                            flagTransmitting = false;
                                            return WRIFREQ_RESULT.PASSWORD_ERROR;
                                        }
                                    }
                                }
                                // The timer is already stopped here. The data phase starts it
                                // again when it sends its first command.
                                if (op == OPERATION_TYPE.READ)
                                {
                                    state = STATE.ReadStep1;
                                }
                                else
                                {
                                    state = STATE.WriteStep1;
                                }
                                return WRIFREQ_RESULT.SUCCESS;
                            }
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    // After five expired countdowns the handshake fails. Otherwise the countdown
                    // is rearmed, and only the HandShakeStep2 wait resends hSTable1; other states
                    // just wait again.
                    if (timesOfRetry >= 5)
                    {
                        timer.Stop();
                        flagTransmitting = false;
                        return WRIFREQ_RESULT.FAILURE;
                    }
                    else
                    {
                        timeForRetry = 5;
                        flagRetry = false;
                        switch (state)
                        {
                            case STATE.HandShakeStep2:
                                sP.Write(hSTable1, 0, hSTable1.Length);
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
            // Reached only if flagTransmitting is cleared while the loop is running without one of
            // the returns above.
            return WRIFREQ_RESULT.FAILURE;
        }

        /// <summary>
        /// Reads blocks from eepAddr upward. For each block it sends cmdRead, waits for 20 bytes
        /// and checks that the echoed address matches. It decodes the block by its address, sends
        /// 0x06, waits for 0x06 back, then moves 16 bytes on. After block 0x170 it sends 0x45 and
        /// returns true; a fresh instance therefore reads 24 blocks, 0x00 to 0x170.
        /// </summary>
        bool ReadCHData()
        {
            // Layout: command byte, address high byte, address low byte, block length 0x10. The
            // address bytes start at zero, so they agree with eepAddr only while eepAddr starts at
            // zero.
            byte[] cmdRead = { 0x52, 0x00, 0x00, 0x10 };

            while (flagTransmitting)
            {
                if (flagRetry == false)
                {
                    switch (state)
                    {
                        case STATE.ReadStep1:                                           //每次读取16bytes
                            sP.Write(cmdRead, 0, cmdRead.Length);
                            state = STATE.ReadStep2;
                            timer.Start();
                            break;
                        case STATE.ReadStep2:
                            if (sP.BytesToRead >= 20)
                            {
                                timer.Stop();
                                timesOfRetry = 0;
                                timeForRetry = 5;
                                sP.Read(bufForData, 0, sP.BytesToRead);
                                // If the echoed address does not match, the bytes already read are
                                // dropped and the state stays ReadStep2.
                                if (bufForData[1] == cmdRead[1] && bufForData[2] == cmdRead[2])
                                {
                                    // Channel block layout within the frame: bytes 4 to 7 are the
                                    // receive frequency, 8 to 11 the transmit frequency, 12 and 13
                                    // the decoder tone, 14 and 15 the encoder tone, and 16 and 17
                                    // the flag bits.
                                    if (eepAddr >= 0x10 && eepAddr <= 0x110)
                                    {
                                        //存储信道信息
                                        GetFreqImf_HexToStr(bufForData);
                                        // Tone fields are stored low byte first. The high byte
                                        // decides whether the field is decoded as CTCSS or CDCSS.
                                        byte[] subauRx = new byte[] { bufForData[12], bufForData[13] };
                                        byte[] subauTx = new byte[] { bufForData[14], bufForData[15] };
                                        if (GetTypeOfSubaudio_HexToStr(subauRx[1]) == SUBAUDIO_TYPE.CTCSS)
                                            BufForAppData.ChannelInfos[numOfChannel].Cts_dcs_decoder = CaculateCTCSS_HexToStr(subauRx);
                                        else
                                            BufForAppData.ChannelInfos[numOfChannel].Cts_dcs_decoder = CaculateCDCSS_HexToStr(subauRx);
                                        if (GetTypeOfSubaudio_HexToStr(subauTx[1]) == SUBAUDIO_TYPE.CTCSS)
                                            BufForAppData.ChannelInfos[numOfChannel].Cts_dcs_encoder = CaculateCTCSS_HexToStr(subauTx);
                                        else
                                            BufForAppData.ChannelInfos[numOfChannel].Cts_dcs_encoder = CaculateCDCSS_HexToStr(subauTx);
                                        // Byte 16 holds ScramSw in bit 7, Compand in bit 6,
                                        // BusyLock in bits 5 to 4 and Scram in bits 2 to 0. Byte
                                        // 17 holds TxPower in bit 0, BandWide in bit 2 and Fhss in
                                        // bit 3. CaculateChannelCFG_StrToHex builds the same
                                        // layout.
                                        BufForAppData.ChannelInfos[numOfChannel].ScramSw = (bufForData[16] & 0x80) >> 7;
                                        BufForAppData.ChannelInfos[numOfChannel].Compand = (bufForData[16] & 0x40) >> 6;
                                        BufForAppData.ChannelInfos[numOfChannel].BusyLock = (bufForData[16] & 0x30) >> 4;
                                        BufForAppData.ChannelInfos[numOfChannel].Scram = (bufForData[16] & 0x07);
                                        BufForAppData.ChannelInfos[numOfChannel].TxPower = (bufForData[17] & 0x01);
                                        BufForAppData.ChannelInfos[numOfChannel].BandWide = (bufForData[17] & 0x04) >> 2;
                                        BufForAppData.ChannelInfos[numOfChannel].Fhss = (bufForData[17] & 0x08) >> 3;
                                        // Channel numbers shown to the user start at 1, while
                                        // numOfChannel starts at 0.
                                        BufForAppData.ChannelInfos[numOfChannel].No = Convert.ToString(numOfChannel + 1);
                                        numOfChannel++;
                                    }
                                    else if (eepAddr == 0x120)
                                    {
                                        // Only the last data byte of block 0x120 is used. Bit 0
                                        // turns power saving on, and bits 7 to 6 choose the mode:
                                        // 0 gives 1, 1 gives 2, 3 gives 3, and 2 falls back to 1.
                                        // Example: 0xC1 gives SaveMode 3.
                                        if ((bufForData[19] & 0x01) == 0x01)       //存储节电设置
                                        {
                                            switch ((bufForData[19] & 0xc0) >> 6)
                                            {
                                                case 0x00:
                                                    BufForAppData.SaveMode = 1;
                                                    break;
                                                case 0x01:
                                                    BufForAppData.SaveMode = 2;
                                                    break;
                                                case 0x03:
                                                    BufForAppData.SaveMode = 3;
                                                    break;
                                                default:
                                                    BufForAppData.SaveMode = 1;
                                                    break;
                                            }
                                        }
                                        else
                                        {
                                            BufForAppData.SaveMode = 0;
                                        }
                                        BufForAppData.ScramActivated = (bufForData[19] & 0x20) >> 5;
                                        BufForAppData.VoxSwitch = (bufForData[19] & 0x10) >> 4;
                                        BufForAppData.Beep = (bufForData[19] & 0x02) >> 1;
                                        BufForAppData.VoiceSw = (bufForData[19] & 0x04) >> 2;
                                    }
                                    else if (eepAddr == 0x130)
                                    {
                                        // The stored timeout is one more than Tot, and this step
                                        // caps it at 39. For example, a stored 0x05 gives Tot 4.
                                        // KeySide1S, KeySide2S and Sql are capped at 4, 4 and 9.
                                        BufForAppData.Tot = bufForData[4] - 0x01;
                                        if (BufForAppData.Tot > 39) BufForAppData.Tot = 39;
                                        BufForAppData.KeySide1S = bufForData[6];
                                        if (BufForAppData.KeySide1S > 4) BufForAppData.KeySide1S = 4;
                                        BufForAppData.KeySide2S = bufForData[7];
                                        if (BufForAppData.KeySide2S > 4) BufForAppData.KeySide2S = 4;
                                        BufForAppData.Sql = bufForData[8];
                                        if (BufForAppData.Sql > 9) BufForAppData.Sql = 9;
                                        // Byte 9 holds the VOX delay in its high nibble, capped at
                                        // 5, and the VOX level plus one in its low nibble, capped
                                        // at 7. Example: 0x34 gives delay 3 and level 3.
                                        BufForAppData.VoxDelayTime = (bufForData[9] & 0xf0) >> 4;
                                        if (BufForAppData.VoxDelayTime > 5) BufForAppData.VoxDelayTime = 5;
                                        BufForAppData.VoxLv = (bufForData[9] & 0x0f)-1;
                                        if (BufForAppData.VoxLv > 7) BufForAppData.VoxLv = 7;
                                        BufForAppData.Roger = (bufForData[10] & 0x20) >> 5;
                                        BufForAppData.Nr = (bufForData[10] & 0x40) >> 6;
                                    }
                                    else if (eepAddr == 0x170)
                                    {
                                        // Bytes 18 and 19 are scan bitmaps: bit i of byte 18 is
                                        // the flag for channel i, and bit i of byte 19 is the flag
                                        // for channel i + 8. Example: byte 18 = 0x05 marks
                                        // channels 0 and 2. Because i stays below 8, i % 8 is just
                                        // i.
                                        byte chCol1, chCol2;
                                        chCol1 = bufForData[18];
                                        chCol2 = bufForData[19];
                                        for (int i = 0; i < 8; i++)
                                        {
                                            if ((chCol2 & (0x01 << (i % 8))) == (0x01 << (i % 8)))
                                            {
                                                BufForAppData.ChannelInfos[i + 8].ScanAdd = 1;
                                            }
                                            else
                                            {
                                                BufForAppData.ChannelInfos[i + 8].ScanAdd = 0;
                                            }
                                            if ((chCol1 & (0x01 << (i % 8))) == (0x01 << (i % 8)))
                                            {
                                                BufForAppData.ChannelInfos[i + 0].ScanAdd = 1;
                                            }
                                            else
                                            {
                                                BufForAppData.ChannelInfos[i + 0].ScanAdd = 0;
                                            }
                                        }
                                    }
                                    // The timer is restarted to limit the wait for the radio's
                                    // answer to this 0x06.
                                    timer.Start();
                                    bufForData[0] = 0x06;
                                    sP.Write(bufForData, 0, 1);
                                    state = STATE.ReadStep3;
                                }
                            }
                            break;
                        case STATE.ReadStep3:
                            // When 0x06 comes back, the loop moves on to the next block. Any other
                            // byte keeps ReadStep3 and polls again.
                            if (sP.BytesToRead >= 1)
                            {
                                timer.Stop();
                                timesOfRetry = 0;
                                timeForRetry = 5;
                                sP.Read(bufForData, 0, sP.BytesToRead);
                                if (bufForData[0] == 0x06)
                                {
                                    if (eepAddr < 0x170)
                                    {
                                        // Example: 0x110 + 16 = 0x120 puts 0x01 in cmdRead[1] and
                                        // 0x20 in cmdRead[2].
                                        eepAddr += 16;
                                        cmdRead[1] = (byte)(eepAddr >> 8);
                                        cmdRead[2] = (byte)(eepAddr);
                                        state = STATE.ReadStep1;
                                    } 
                                    else
                                    {
                                        // The model index in force for this session is recorded
                                        // with the data, and 0x45 is sent to end the session.
                                        BufForAppData.IndexModel = Properties.Settings.Default.indexModel;
                                        bufForData[0] = 0x45;
                                        sP.Write(bufForData, 0, 1);
                                        flagTransmitting = false;
                                        return true;
                                    }
                                }
                                else
                                {
                                    continue;
                                }
                            }
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    // The read phase never resends on timeout. It rearms the countdown and keeps
                    // waiting in the same state, and after five expiries it returns false.
                    if (timesOfRetry < 5)
                    {
                        timeForRetry = 5;
                        flagRetry = false;
                    }
                    else
                    {
                        timer.Stop();
                        flagTransmitting = false;
                        return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Writes blocks upward from eepAddr. For each block it fills cmdWrite from BufForAppData
        /// by address, sends it and waits for 0x06. It then moves to the next block and resets
        /// cmdWrite from cmdErase, so bytes from the last block do not carry over. It stops after
        /// block 0x170, or after block 0x2f0 when modifyPwd is set. Each wait allows 20 ticks,
        /// about 2 s.
        /// </summary>
        bool WriteCHData()
        {
            // Layout: command byte, big-endian address, length 0x10, then 16 data bytes. Data
            // bytes left at 0xff are written as 0xff.
            byte[] cmdWrite = { 0x57, 0x00, 0x00, 0x10, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };
            // A template copied over cmdWrite after each acknowledged block; it is never sent
            // itself.
            byte[] cmdErase = { 0x57, 0x00, 0x00, 0x10, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };
            byte[][] tmpFunDat = SetFunData_StrToHex(BufForAppData);
            while (flagTransmitting)
            {
                if (flagRetry == false)
                {
                    switch (state)
                    {
                        case STATE.WriteStep1:                                  
                            timer.Stop();
                            timesOfRetry = 0;
                            timeForRetry = 20;
                            // For a channel with an empty or null RxFreq, the data bytes stay
                            // 0xff, and the read side decodes 0xff as an empty channel. When
                            // RxFreq is set, TxFreq must also parse, or the exception leaves DoIt
                            // after the port is closed.
                            if (eepAddr >= 0x10 && eepAddr <= 0x110)
                            {
                                byte[] tmpFreqDat = new byte[16];
                                for (int i = 0; i < 16; i++) tmpFreqDat[i] = 0xff;
                                string strRxFreq, strTxFreq;
                                strRxFreq = BufForAppData.ChannelInfos[numOfChannel].RxFreq;
                                strTxFreq = BufForAppData.ChannelInfos[numOfChannel].TxFreq;
                                SetFreqImf_StrToHex(strRxFreq, strTxFreq, tmpFreqDat);
                                if (BufForAppData.ChannelInfos[numOfChannel].RxFreq != null&&BufForAppData.ChannelInfos[numOfChannel].RxFreq != "")
                                {
                                    SetChannelCFG_StrToHex(BufForAppData.ChannelInfos[numOfChannel], tmpFreqDat);
                                    for (int i = 0; i < 16; i++) cmdWrite[i + 4] = tmpFreqDat[i];
                                }
                                // Incremented for empty channels as well, so the index stays
                                // matched to the block address.
                                numOfChannel++;
                            }
                            
                            else if (eepAddr == 0x120)
                            {
                                // The reverse of the read side for block 0x120. SaveMode must be 0
                                // to 3, and 1, 2 and 3 map to bits 7 to 6 values of 0, 1 and 3.
                                // Example: SaveMode 3 with Beep 1 gives 0x01 | 0xC0 | 0x02 = 0xC3.
                                cmdWrite[19] = 0;
                                if (BufForAppData.SaveMode > 0)
                                {
                                    cmdWrite[19] |= 0x01;
                                    byte[] tmpSaveMode = new byte[] { 0x00, 0x01, 0x03 };
                                    cmdWrite[19] |= (byte)(tmpSaveMode[BufForAppData.SaveMode - 1] << 6);
                                }
                                cmdWrite[19] |= (byte)(BufForAppData.ScramActivated << 5);
                                cmdWrite[19] |= (byte)(BufForAppData.VoxSwitch << 4);
                                cmdWrite[19] |= (byte)(BufForAppData.Beep << 1);
                                cmdWrite[19] |= (byte)(BufForAppData.VoiceSw << 2);
                            }
                            else if (eepAddr == 0x130)
                            {
                                // Adds back the one that the read side took off Tot and VoxLv. In
                                // the byte 9 expression, + binds tighter than &, so it computes
                                // (VoxLv + 1) & 0x0f. Example: delay 3 and level 3 give 0x34.
                                cmdWrite[4] = (byte)(BufForAppData.Tot+1);
                                cmdWrite[6] = (byte)(BufForAppData.KeySide1S);
                                cmdWrite[7] = (byte)(BufForAppData.KeySide2S);
                                cmdWrite[8] = (byte)(BufForAppData.Sql);
                                cmdWrite[9] = (byte)((BufForAppData.VoxDelayTime << 4)|(BufForAppData.VoxLv+1&0x0f));
                                // Byte 10 is rebuilt from zero, so only the Roger and Nr bits can
                                // be set. Byte 5 stays 0xff.
                                cmdWrite[10] = 0;
                                cmdWrite[10] |= (byte)(BufForAppData.Roger << 5);
                                cmdWrite[10] |= (byte)(BufForAppData.Nr << 6);
                            }
                            else if (eepAddr == 0x170)
                            {
                                // Rebuilds both scan bitmaps from zero: channel i sets bit i of
                                // byte 18, and channel i + 8 sets bit i of byte 19.
                                cmdWrite[18] = 0;
                                cmdWrite[19] = 0;
                                for (int i = 0; i < 8; i++)
                                {
                                    if (BufForAppData.ChannelInfos[i + 8].ScanAdd == 1)
                                    {
                                        cmdWrite[19] |= (byte)(0x01 << (i % 8));
                                    }
                                    if (BufForAppData.ChannelInfos[i].ScanAdd == 1)
                                    {
                                        cmdWrite[18] |= (byte)(0x01 << (i % 8));
                                    }
                                }
                            }
                            else if (eepAddr == 0x2f0)                          //修改密码
                            {
                                // The ASCII bytes of the new password fill the data bytes in
                                // order, and the rest stay 0xff, which is how HandShake measures
                                // the length. An empty newPwd writes an all-0xff block, which
                                // HandShake then treats as no password. HandShake checks only the
                                // first six bytes, and the block holds 16.
                                if (newPwd != "")
                                {
                                    byte[] tmpPwd = System.Text.Encoding.ASCII.GetBytes(newPwd);
                                    for (int i = 0; i < tmpPwd.Length; i++)
                                        cmdWrite[i+4] = tmpPwd[i];
                                }
                            }
                            // The address is placed big-endian, as in cmdRead.
                            cmdWrite[1] = (byte)(eepAddr >> 8);
                            cmdWrite[2] = (byte)eepAddr;
                            sP.Write(cmdWrite, 0, cmdWrite.Length);
                            state = STATE.WriteStep2;
                            timer.Start();
                            break;
                        case STATE.WriteStep2:
                            // Any first byte other than 0x06 is ignored. The loop keeps waiting
                            // until the countdown runs out.
                            if (sP.BytesToRead >= 1)
                            {
                                sP.Read(bufForData, 0, sP.BytesToRead);
                                if (bufForData[0] == 0x06)
                                {
                                    timer.Stop();
                                    timesOfRetry = 0;
                                    timeForRetry = 20;
                                    // Blocks below 0x180 lead to another block or to the end after
                                    // 0x170. Block 0x2f0 is at or above 0x180, so its
                                    // acknowledgement ends the session. Example with modifyPwd
                                    // set: 0x160, then 0x170, then 0x2f0, then done.
                                    if (eepAddr < 0x180)
                                    {
                                        if (eepAddr == 0x170)
                                        {
                                            if (modifyPwd)
                                            {
                                                eepAddr = 0x2f0;
                                            }
                                            else
                                            {
                                                bufForData[0] = 0x45;
                                                sP.Write(bufForData, 0, 1);
                                                flagTransmitting = false;
                                                return true;
                                            }
                                        }
                                        else
                                        {
                                            eepAddr += 16;
                                        }
                                        state = STATE.WriteStep1;
            
                                        for (int i = 0; i < cmdErase.Length; i++)
                                            cmdWrite[i] = cmdErase[i];
                                        timer.Start();
                                    }
                                    else
                                    {
                                        bufForData[0] = 0x45;
                                        sP.Write(bufForData, 0, 1);
                                        flagTransmitting = false;
                                        return true;
                                    }
                                    
                                }
                            }
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    // Timeout handling works as in the read phase: no resend, the countdown is
                    // rearmed, and five expiries return false.
                    if (timesOfRetry < 5)
                    {
                        timeForRetry = 20;
                        flagRetry = false;
                    }
                    else
                    {
                        timer.Stop();
                        flagTransmitting = false;
                        return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Fills data bytes 0 to 3 with the receive frequency and 4 to 7 with the transmit
        /// frequency, as packed decimal. Both are set to 0xff when the receive frequency is empty.
        /// </summary>
        void SetFreqImf_StrToHex(string strRxFreqDat, string strTxFreqDat, byte[] data)
        {
            if (strRxFreqDat != null && strRxFreqDat != "")
            {
                byte[] rxFreqDat = CaculateFreq_StrToHex(strRxFreqDat);
                byte[] txFreqDat = CaculateFreq_StrToHex(strTxFreqDat);
                for (int i = 0; i < 4; i++)
                {
                    data[i + 0] = rxFreqDat[i];
                    data[i + 4] = txFreqDat[i];
                }
            }
            else
            {
                for (int i = 0; i < 8; i++)
                    data[i] = 0xff;
            }
        }

        /// <summary>
        /// Fills data bytes 8 and 9 with the decoder tone, 10 and 11 with the encoder tone, and 12
        /// and 13 with the flag bits. These match frame bytes 12 to 17 on the read side.
        /// </summary>
        void SetChannelCFG_StrToHex(CHInfoData chData, byte[] data)
        {
            byte[] subauDecoder = CaculateSubaudio_StrToHex(chData.Cts_dcs_decoder);
            byte[] subauEncoder = CaculateSubaudio_StrToHex(chData.Cts_dcs_encoder);
            byte[] tmpCHcfg = CaculateChannelCFG_StrToHex(chData);
            data[8+0] = subauDecoder[0];
            data[8 + 1] = subauDecoder[1];
            data[8 + 2] = subauEncoder[0];
            data[8 + 3] = subauEncoder[1];
            data[8 + 4] = tmpCHcfg[0];
            data[8 + 5] = tmpCHcfg[1];
        }

        byte[][] SetFunData_StrToHex(AppData dat)
        {
            byte[][] tmpFunDat = new byte[2][] { new byte[16], new byte[16] };
            tmpFunDat[0] = CaculateFunDat_StrToHex(dat);
            return tmpFunDat;
        }

        /// <summary>
        /// Expects three digits before the decimal point, because it removes the character at index
        /// 3. The rest is parsed as an integer and packed two decimal digits per byte, least
        /// significant first. Example: "438.50000" becomes 43850000, giving {0x00, 0x00, 0x85,
        /// 0x43}.
        /// </summary>
        byte[] CaculateFreq_StrToHex(string strDat)
        {
            byte[] byteTmpStr = new byte[4];
            int uintS = int.Parse(strDat.Remove(3, 1));
            for (int i = 0; i < 4; i++)
            {
                int tmpDat = uintS % 100;
                uintS /= 100;
                byteTmpStr[i] = (byte)((tmpDat / 10) << 4 | (tmpDat % 10));
            }
            return byteTmpStr;
        }

        /// <summary>
        /// Output is low byte first. A "D" code packs its three digits 3 bits each and sets 0x20 in
        /// the high byte, or 0xa0 when the fifth character is not 'N'. Example: "D023N" gives x =
        /// 19, so the result is {0x13, 0x20}. A tone drops the character before its last digit, so
        /// "88.5" becomes 885, giving {0x75, 0x03}. "OFF" gives {0xff, 0xff}.
        /// </summary>
        byte[] CaculateSubaudio_StrToHex(string strDat)
        {
            byte[] num = new byte[2];

            if ('D' == strDat[0])
            {
                int x = (int.Parse(strDat[1].ToString()) << 6 | int.Parse(strDat[2].ToString()) << 3 | int.Parse(strDat[3].ToString()));
                num[1] = (byte)((x & 0xFF00) >> 8);
                num[0] = (byte)(x & 0xFF);
                if ('N' == strDat[4]) num[1] |= 0x20;
                else num[1] |= 0xa0;

            }
            else
            {
                if (strDat != "OFF")
                {
                    int tmpIndex = strDat.Length - 2;
                    strDat = strDat.Remove(tmpIndex, 1);    //移除小数点
                    ushort tmpNum = ushort.Parse(strDat);
                    num[0] = (byte)(tmpNum & 0x00ff);
                    num[1] = (byte)((tmpNum & 0xff00) >> 8);
                }
                else
                {
                    num[0] = 0xff;
                    num[1] = 0xff;
                }
            }
            return num;
        }

        /// <summary>
        /// Each field is masked to its bit width before shifting, so out-of-range values cannot
        /// spill into neighbouring bits.
        /// </summary>
        byte[] CaculateChannelCFG_StrToHex(CHInfoData chData)
        {
            byte[] tmpCHcfg = new byte[2];
            tmpCHcfg[0] = 0;
            tmpCHcfg[0] |= (byte)((chData.ScramSw & 0x01)<<7);
            tmpCHcfg[0] |= (byte)((chData.Compand & 0x01)<<6);
            tmpCHcfg[0] |= (byte)((chData.BusyLock & 0x03) << 4);
            tmpCHcfg[0] |= (byte)((chData.Scram & 0x07));

            tmpCHcfg[1] = 0;
            tmpCHcfg[1] |= (byte)((chData.BandWide & 0x01) << 2);
            tmpCHcfg[1] |= (byte)((chData.Fhss & 0x01) << 3);
            tmpCHcfg[1] |= (byte)((chData.TxPower & 0x01));

            return tmpCHcfg;
        }
        byte[] CaculateFunDat_StrToHex(AppData dat)
        {
            byte[] tmpDat = {
                            0xff,0xff ,0xff,0xff, 0xff,0xff ,0xff, 0xff,
                            0xff ,0xff,0xff ,0xff, 0xff,0xff ,0xff,0xff
                        };
            return tmpDat;
        }

        /// <summary>
        /// Writes to ChannelInfos[numOfChannel], so the caller must call it before numOfChannel is
        /// incremented.
        /// </summary>
        void GetFreqImf_HexToStr(byte[] dat)
        {
            byte[] rxFreqDat = new byte[4] { dat[4], dat[5], dat[6], dat[7] };
            byte[] txFreqDat = new byte[4] { dat[8], dat[9], dat[10], dat[11] };
            BufForAppData.ChannelInfos[numOfChannel].RxFreq = CaculateFreq_HexToStr(rxFreqDat);
            BufForAppData.ChannelInfos[numOfChannel].TxFreq = CaculateFreq_HexToStr(txFreqDat);
        }

        /// <summary>
        /// A first byte of 0xff means an empty channel and returns null. Otherwise each packed byte
        /// is turned into 0 to 99 in the caller's array, the bytes are combined from most
        /// significant to least, and a point is placed after three digits. Example: {0x00, 0x00,
        /// 0x85, 0x43} gives 43850000 and then "438.50000".
        /// </summary>
        string CaculateFreq_HexToStr(byte[] dat)
        {
            int result = 0;
            if (dat[0] != 0xff)
            {
                for (int i = 0; i < 4; i++)
                {
                    dat[i] = (byte)(((dat[i] >> 4) & 0x0f) * 10 + (dat[i] & 0x0f));
                }
                for (int i = 3; i >= 0; i--)
                {
                    result = result * 100 + dat[i];
                }
                string resultStr = Convert.ToString(result);
                resultStr = resultStr.Insert(3, ".");
                return resultStr;
            }
            return null;
        }

        /// <summary>
        /// Reads a low-byte-first value in tenths. At 1000 or more the point goes after three
        /// digits, otherwise after two. Example: {0x75, 0x03} is 885, giving "88.5", and {0x8A,
        /// 0x04} is 1162, giving "116.2". If either byte is 0xff the result is "OFF".
        /// </summary>
        string CaculateCTCSS_HexToStr(byte[] dat)
        {
            ushort result = 0;
            if (dat[1] != 0xff && dat[0] != 0xff)
            {
                result = dat[1];
                result = (ushort)((result<<8)|dat[0]);
                string resultStr;
                if (result >= 1000)
                    resultStr = Convert.ToString(result).Insert(3, ".");
                else
                    resultStr = Convert.ToString(result).Insert(2, ".");
                return resultStr;
            }
            return "OFF";
        }

        /// <summary>
        /// Bit 7 of the high byte gives the "I" suffix, and a clear bit 7 gives "N". The low 5 bits
        /// of the high byte and the low byte form a value whose 3-bit groups become decimal digits.
        /// Example: {0x13, 0x20} gives 19, which becomes 0*100 + 2*10 + 3 = 23 and then "D023N".
        /// </summary>
        string CaculateCDCSS_HexToStr(byte[] dat)
        {
            int result = 0, tmpDat = 0;
            bool reverse = false;
            if (dat[1] != 0xff && dat[0] != 0xff)
            {
                if ((dat[1] & 0x80) == 0x80) reverse = true;
                tmpDat = (dat[1] & 0x1f);
                tmpDat <<= 8;
                tmpDat |= dat[0];
                result = ((tmpDat & 0x1c0) >> 6) * 100 + ((tmpDat & 0x38) >> 3) * 10 + (tmpDat & 0x07);
                string resultStr = Convert.ToString(result);
                if (resultStr.Length == 2) resultStr = "D0" + resultStr;
                else resultStr = "D" + resultStr;
                if (reverse) resultStr += "I";
                else resultStr += "N";
                return resultStr;
            }
            return "OFF";
        }

        /// <summary>
        /// CaculateSubaudio_StrToHex sets bit 0x20 for "D" codes, so written codes read back as the
        /// same type. An unset field of 0xff also has the bit set, and the CDCSS decoder returns
        /// "OFF" for it.
        /// </summary>
        SUBAUDIO_TYPE GetTypeOfSubaudio_HexToStr(byte dat)
        {
            if ((dat & 0x20) == 0x20) return SUBAUDIO_TYPE.CDCSS;
            return SUBAUDIO_TYPE.CTCSS;
        }

        /// <summary>
        /// Runs every 100 ms. When timeForRetry reaches zero it flags a timeout and counts it. The
        /// polling loop must rearm timeForRetry, because the byte would otherwise wrap past zero.
        /// </summary>
        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            timeForRetry--;
            if (timeForRetry == 0)
            {
                flagRetry = true;
                timesOfRetry++;
            }
        }
    }
}
