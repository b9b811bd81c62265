/*
 * Drives a second dispenser model through the native CRT_580V3_NET library, keeping its own static
 * port handle in Hdle, separate from the CRT571 class. Each command passes the handle and the
 * address characters '0','0' to a dedicated library function (reset, card setting, move or track
 * upload) and treats a return of 0 as success. Every command other than the reset first checks
 * that Hdle is nonzero. ReadMCCard splits uploaded magnetic track data on 0x1F separators into
 * three strings. ReadyRFCard chains opening the port, the reset, the card-in prohibition and the
 * move to the read position, and stops at the first step that fails.
 */
using System;
using System.Runtime.InteropServices;

namespace Prisavia.TouchActiveXLQ
{
    #region 发卡机C0580

    /// <summary> 
    /// CardIssuer 的摘要说明。 
    /// </summary> 
    public class SendCard580
    {
        #region API外部函数
        [DllImport("CRT_580V3_NET.dll")]
        private static extern uint CommOpen(string port
            );
        /// <summary>
        /// Takes the baud as a one-byte option code rather than a rate; OpenSendCardCom passes
        /// 0x04.
        /// </summary>
        [DllImport("CRT_580V3_NET.dll")]
        private static extern uint CommOpenWithBaut(string port,
            byte baudOption
            );
        [DllImport("CRT_580V3_NET.dll")]
        private static extern int CommClose(uint ComHandle
            );
        /// <summary>
        /// The reset, card-setting and move functions each take the handle and two address bytes
        /// first, and callers treat a return of 0 as success.
        /// </summary>
        [DllImport("CRT_580V3_NET.dll")]
        private static extern int CRT580_Reset(uint ComHandle,
            byte addrH,
            byte addrl,
            byte eject
            );
        [DllImport("CRT_580V3_NET.dll")]
        private static extern int CRT580_GetStatus(uint ComHandle,
            byte _AddrH,
            byte _Addrl,
            ref byte _SS5,
            ref byte _SS4,
            ref byte _SS3,
            ref byte _SS2,
            ref byte _SS1,
            ref byte _SS0
            );
        [DllImport("CRT_580V3_NET.dll")]
        private static extern int CRT580_SensorStatus(uint ComHandle,
            byte _AddrH,
            byte _Addrl,
            ref byte _PH1,
            ref byte _PH2 ,
            ref byte _PH3 ,
            ref byte _PH4 ,
            ref byte _PH5 ,
            ref byte _PH6 ,
            ref byte _KSW ,
            ref byte _CTSW ,
            ref byte _PSS1,
            ref byte _PSS2 ,
            ref byte _PSS3 ,
            ref byte _PSS4 ,
            ref byte _PSS5
            );
        [DllImport("CRT_580V3_NET.dll")]
        private static extern int CRT580_CardSetting(uint ComHandle,
            byte addrH,
            byte addrl,
            byte cardIn,
            byte stopPosition
            );
        [DllImport("CRT_580V3_NET.dll")]
        private static extern int CRT580_MovePosition(uint ComHandle,
            byte addrH, 
            byte _Addrl,
            byte toPosition,
            byte fromPosition);
        [DllImport("CRT_580V3_NET.dll")]
        private static extern int CRT580_SetBaudRate(uint ComHandle,
            byte _AddrH, 
            byte _Addrl,
            uint _data);
        [DllImport("CRT_580V3_NET.dll")]
        private static extern int MC_ReadTrack(uint ComHandle,
            byte _AddrH, 
            byte _Addrl,
            byte _mode,
            byte _track,
            byte[] _TrackData,
            ref UInt16 _TrackDataLen);
        /// <summary>
        /// Fills _TrackData and writes the received byte count into _TrackDataLen; ReadMCCard
        /// parses only up to that count.
        /// </summary>
        [DllImport("CRT_580V3_NET.dll")]
        private static extern int MC_UploadTrack(uint ComHandle,
            byte _AddrH, 
            byte _Addrl,
            byte _mode,
            byte _track,
            byte[] _TrackData,
            ref UInt16 _TrackDataLen);
        #endregion

        const string _addr = "00";//设备地址
        /// <summary>通讯端口句柄</summary>
        private static uint Hdle = 0;
        /// <summary>
        /// 指定串口号
        /// </summary>
        /// <param name="com"></param>
        public static bool OpenSendCardCom(string com)
        {
            // Closing any current port first means only one handle is held at a time.
            if (Hdle != 0)                                  //如果串口已经被打开
            {
                CloseSendCardCom();
            }
            //打开串口
            Hdle = CommOpenWithBaut(com, 0x04);
            // Unlike the CRT571 class, the port name is passed as given, without upper-casing. A
            // zero handle means the open failed and Hdle stays 0.
            if (Hdle != 0)                                  //成功？
                return true;
            else
                return false;
        }
        /// <summary>
        /// 关闭串口通讯
        /// </summary>
        public static bool CloseSendCardCom()
        {
            if (Hdle != 0)
            {
                // The close result is not checked; Hdle is cleared so later commands report the
                // port as not open.
                CommClose(Hdle);                            //关闭串口
                Hdle = 0;                                   //将句柄置为0
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// 复位发卡机
        /// </summary>
        ///<param name="erroeMessage">错误信息</param>
        public static bool InitSendCard(out string erroeMessage)
        {
            // The address bytes are the characters '0', not the byte 0, and the reset is sent with
            // eject argument '0'. On failure the library return code is appended to the message;
            // for example, a return of 3 ends the text with "3".
            byte _Addrl, _Addrh, _eject;

            //设置地址
            _Addrh = (byte)'0';
            _Addrl = (byte)'0';
            _eject = (byte)'0';
            int ret = CRT580_Reset(Hdle, _Addrh, _Addrl,_eject);
            if (ret == 0) //执行成功
            {
                erroeMessage = "成功初始化";
                return true;
            }
            else
            {
                erroeMessage = "初始化失败：不能连接发卡设备" + ret;
                return false;
            }
        }
        /// <summary>
        /// 禁止进卡
        /// </summary>
        ///<param name="erroeMessage">错误信息</param>
        public static bool ProhibitionCardIn(out string erroeMessage)
        {
            if (Hdle != 0)
            {
                byte _Addrl, _Addrh;
                //设置地址
                _Addrh = (byte)'0';
                _Addrl = (byte)'0';
                // Card setting with card-in argument '1' and stop position '2'. Any nonzero return
                // is reported as a connection failure.
                int ret = CRT580_CardSetting(Hdle, _Addrh, _Addrl,(byte)'1',(byte)'2');
                if (ret == 0) //执行成功
                {
                    erroeMessage = "禁止进卡 OK";
                    return true;
                }
                else
                {
                    erroeMessage = "禁止进卡出错：不能连接发卡设备";
                    return false;
                }
            }
            else
            {
                erroeMessage = "禁止进卡出错：串口还没有打开";
                return false;
            }
        }
        /// <summary>
        /// 允许进卡
        /// </summary>
        /// <param name="erroeMessage">错误信息</param>
        public static bool AllowCardIn(out string erroeMessage)
        {
            if (Hdle != 0)
            {
                byte _Addrl, _Addrh;
                //设置地址
                _Addrh = (byte)'0';
                _Addrl = (byte)'0';
                // Differs from ProhibitionCardIn only in the card-in argument: '3' here instead of
                // '1'.
                int ret = CRT580_CardSetting(Hdle, _Addrh, _Addrl, (byte)'3', (byte)'2');
                if (ret == 0) //执行成功
                {
                    erroeMessage = "允许进卡 OK";
                    return true;
                }
                else
                {
                    erroeMessage = "允许前端进卡错误：不能连接发卡设备";
                    return false;
                }
            }
            else
            {
                erroeMessage = "允许前端进卡错误：串口还没有打开";
                return false;
            }
        }
        /// <summary>
        /// 移卡到读卡位
        /// </summary>
        /// <param name="erroeMessage">错误信息</param>
        public static bool MoveCard(out string erroeMessage)
        {
            if (Hdle != 0)
            {
                byte _Addrl, _Addrh;
                //设置地址
                _Addrh = (byte)'0';
                _Addrl = (byte)'0';
                // Moves the card to position '1' from position '0'.
                int ret = CRT580_MovePosition(Hdle, _Addrh, _Addrl, (byte)'1', (byte)'0');
                if (ret == 0) //执行成功
                {
                    erroeMessage = "移动卡到读卡区 OK";
                    return true;
                }
                else if (ret == 1 ||
                    ret == 2 ||
                    ret == (byte)'0')
                {
                    // Return codes 1, 2 and 48 (the character code of '0') produce a
                    // cannot-execute message but still return true, so ReadyRFCard also succeeds
                    // on them. Any other nonzero code is appended to the failure text below.
                    erroeMessage = "命令不能执行";
                    return true;
                }
                else
                {
                    erroeMessage = "移动卡到读卡地址错误：不能连接发卡设备" + ret;
                    return false;
                }
            }
            else
            {
                erroeMessage = "移动卡到读卡地址错误：串口还没有打开";
                return false;
            }
        }
        /// <summary>
        /// 移卡到出卡口
        /// </summary>
        /// <param name="erroeMessage">错误信息</param>
        public static bool HoldOutCard(out string erroeMessage)
        {
            if (Hdle != 0)
            {
                byte _Addrl, _Addrh;
                //设置地址
                _Addrh = (byte)'0';
                _Addrl = (byte)'0';
                // Moves the card to position '3' from position '1'; any nonzero return gives the
                // failure message.
                int ret = CRT580_MovePosition(Hdle, _Addrh, _Addrl, (byte)'3', (byte)'1');
                if (ret == 0) //执行成功
                {
                    erroeMessage = "移卡到出卡口 OK";
                    return true;
                }
                else
                {
                    erroeMessage = "移动卡到RF出口错误：不能连接发卡设备";
                    return false;
                }
            }
            else
            {
                erroeMessage = "移动卡到RF出口错误：串口还没有打开";
                return false;
            }
        }
        /// <summary>
        /// 移卡到回收箱
        /// </summary>
        /// <param name="erroeMessage">错误信息</param>
        public static bool BackCard(out string erroeMessage)
        {
            if (Hdle != 0)
            {
                byte _Addrl, _Addrh;
                //设置地址
                _Addrh = (byte)'0';
                _Addrl = (byte)'0';
                // Moves the card to position '5' from position '1'.
                int ret = CRT580_MovePosition(Hdle, _Addrh, _Addrl,(byte)'5',
                    (byte)'1');
                if (ret == 0) //执行成功
                {
                    erroeMessage = "移卡到回收箱 OK";
                    return true;
                }
                else
                {
                    erroeMessage = "移动卡到回收箱错误：不能连接发卡设备";
                    return false;
                }
            }
            else
            {
                erroeMessage = "移动卡到回收箱错误：串口还没有打开";
                return false;
            }
        }
        /// <summary>
        /// 读卡
        /// </summary>
        /// <param name="erroeMessage">错误信息</param>
        public static bool ReadMCCard(out string track1Data, out string track2Data, out string track3Data, out string erroeMessage)
        {
            // The track outputs start empty, so each one is assigned even when the read fails or a
            // track's status byte matches no case below.
            track1Data = "";
            track2Data = "";
            track3Data = "";
            if (Hdle != 0)
            {
                byte _Addrl, _Addrh,_mode,_track;
                UInt16 dataLen;
                byte[] Rxdata = new byte[1024];
                //设置地址
                _Addrh = (byte)'0';
                _Addrl = (byte)'0';
                //设置轨道号
                _mode = (byte)'0';
                // Mode '0' and track '7' are passed unchanged to the library. The parsing below
                // expects three sections, each starting with a 0x1F separator.
                _track = (byte)'7';
                dataLen = 0;

                // The data comes from MC_UploadTrack. dataLen starts at 0 and receives the byte
                // count, which bounds every search below.
                int ret = MC_UploadTrack(Hdle, _Addrh, _Addrl, _mode, _track, Rxdata, ref dataLen);

                if (ret == 0) //执行成功
                {
                    int i;
                    int _track1, _track2, _track3;
                    string _track1Data,_track2Data,_track3Data;
                    _track1 = 0;
                    _track2 = 0;
                    _track3 = 0;
                    _track1Data = "";
                    _track2Data = "";
                    _track3Data = "";
                    // Finds the first 0x1F separator, which starts track 1. If none lies within
                    // dataLen, _track1 stays 0.
                    for (i = 0; i < dataLen; i++)
                    {
                        if (Rxdata[i] == 0x1f)
                        {
                            _track1 = i;
                            break;
                        }
                    }
                    // Each later search starts one byte past the previous separator, so the three
                    // indexes increase when all three separators are present. A missing separator
                    // leaves its index at 0.
                    for (i = _track1 + 1; i < dataLen; i++)
                    {
                        if (Rxdata[i] == 0x1f)
                        {
                            _track2 = i;
                            break;
                        }
                    }
                    for (i = _track2 + 1; i < dataLen; i++)
                    {
                        if (Rxdata[i] == 0x1f)
                        {
                            _track3 = i;
                            break;
                        }
                    }
                    // Track 1 data runs from two bytes after its separator up to the next one.
                    // Example: bytes 1F 'Y' 'A' 'B' 1F give indexes 0 to 4 and track 1 "AB".
                    switch(Rxdata[_track1+1]){
                            // 'Y' is the only status that copies data. Each byte is cast to char
                            // on its own, so one byte becomes one character.
                            case (byte)'Y':
                                for (i = _track1 + 2; i < _track2; i++)
                                {
                                    _track1Data += (char)Rxdata[i];
                                }
                                track1Data = _track1Data;
                                break;
                            // 'N', 'E' and a zero byte all give the same error text with a
                            // trailing newline. Any other status byte leaves track1Data empty.
                            case (byte)'N':
                                track1Data = "Read/Parity Error"+Environment.NewLine;
                                break;
                            case (byte)'E':
                                track1Data = "Read/Parity Error"+Environment.NewLine;
                                break;
                            case 00:
                                track1Data = "Read/Parity Error"+Environment.NewLine;
                                break;
                            }
                            // Track 2 uses the same layout: status byte after its separator, data
                            // up to the third separator.
                            switch(Rxdata[_track2+1]){
                            case (byte)'Y':
                                for (i = _track2 + 2; i < _track3; i++)
                                {
                                    _track2Data += (char)Rxdata[i];
                                }
                                track2Data = _track2Data;
                                break;
                            case (byte)'N':
                                track2Data = "Read/Parity Error"+Environment.NewLine;
                                break;
                            case (byte)'E':
                                track2Data = "Read/Parity Error"+Environment.NewLine;
                                break;
                            case 00:
                                track2Data = "Read/Parity Error" + Environment.NewLine;
                                break;
                            }
                            // Track 3 has no following separator, so its data runs up to dataLen -
                            // 1 and leaves out the last received byte. For example, with dataLen
                            // 10 and track 3's separator at index 6, the status byte is at 7 and
                            // only index 8 is copied.
                            switch(Rxdata[_track3+1]){
                            case (byte)'Y':
                                for (i = _track3 + 2; i < dataLen - 1; i++)
                                {
                                    _track3Data += (char)Rxdata[i];
                                }
                                track3Data = _track3Data ;
                                break;
                            case (byte)'N':
                                track3Data="Read/Parity Error" + Environment.NewLine;
                                break;
                            case (byte)'E':
                                track3Data="Read/Parity Error"+Environment.NewLine;
                                break;
                            case 00:
                                track3Data="Read/Parity Error" + Environment.NewLine;
                                break;
                            }
                    // Success reflects only the library call; individual tracks may still hold the
                    // error text or be empty.
                    erroeMessage = "Mag-Card Read OK";
                    return true;
                }
                else
                {
                    // On a failed upload, all three track outputs stay empty.
                    erroeMessage = "Mag-Card Read Error";
                    return false;
                }
            }
            else
            {
                // Nothing is sent on a closed port, and the three tracks stay empty.
                erroeMessage = "移动卡到RF出口错误：串口还没有打开";
                return false;
            }
        }
        /// <summary>
        /// 准备发卡机到读卡区
        /// </summary>
        /// <param name="com">COM</param>
        /// <param name="errorMessage">错误信息</param>
        public static bool ReadyRFCard(string com, out string errorMessage)
        {
            // errorMessage starts empty so it is assigned on every path; on full success the step
            // messages are discarded.
            string _errorMessage = "";
            errorMessage = _errorMessage;
            // Steps run in order, and each later step is skipped once one fails. A failed open
            // leaves errorMessage empty because OpenSendCardCom gives no text. The port stays open
            // after any later failure.
            if (OpenSendCardCom(com))
            {
                if (InitSendCard(out _errorMessage))
                {
                    if (ProhibitionCardIn(out _errorMessage))
                    {
                        // MoveCard also returns true for its cannot-execute codes, so those codes
                        // lead to true here as well.
                        if (MoveCard(out _errorMessage))
                        {
                            return true;
                        }
                        else
                        {
                            // Only this failure branch returns directly. The other failure
                            // branches copy the failing step's message and fall through to the
                            // final return false.
                            errorMessage = _errorMessage;
                            return false;
                        }
                    }
                    else
                    {
                        errorMessage = _errorMessage;
                    }
                }
                else
                {
                    errorMessage = _errorMessage;
                }
            }
            else
            {
                errorMessage = _errorMessage;

            }
            return false;
        }

    }
    #endregion
}
