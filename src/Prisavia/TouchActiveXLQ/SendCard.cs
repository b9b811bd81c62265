/*
 * Drives a card dispenser over a serial port through the native CRT_571 library, holding one
 * connection at a time in the static Hdle field. OpenSendCardCom stores the library's handle
 * there, and each command method checks it before building a request and calling ExecuteCommand.
 * Every request has the same shape: an address byte, a command character and a parameter
 * character, with no payload. A reply type of 'P' counts as success; any other reply yields an
 * error text built from two status bytes. ReadyRFCard chains opening the port, the reset, the
 * card-in prohibition and the move to the RF position, and stops at the first step that fails.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Prisavia.TouchActiveXLQ
{
    #region 发卡机CRT571

    /// <summary>
    /// CRT571 发卡机
    /// </summary>
    public class SendCard
    {
        #region API外部函数
        [DllImport("CRT_571.dll")]
        private static extern uint CommOpen(string port
            );
        /// <summary>
        /// Returns the handle that is later passed to every other library call; the class treats a
        /// handle of 0 as a failed open.
        /// </summary>
        [DllImport("CRT_571.dll")]
        private static extern uint CommOpenWithBaut(string port,
            uint Baudrate
            );
        [DllImport("CRT_571.dll")]
        private static extern int CommClose(uint ComHandle
            );
        /// <summary>
        /// Sends one command and fills the reply type, the three status bytes and the received data
        /// through the ref and array arguments. Callers treat a return of 0 as a completed exchange
        /// and anything else as a connection failure. They pass 1024-byte buffers for both
        /// directions.
        /// </summary>
        [DllImport("CRT_571.dll")]
        private static extern int ExecuteCommand(uint ComHandle,
            byte TxAddr,
            byte TxCmCode,
            byte TxPmCode,
            UInt16 TxDataLen,
            byte[] TxData,
            ref byte RxReplyType,
            ref byte RxStCode0,
            ref byte RxStCode1,
            ref byte RxStCode2,
            ref UInt16 RxDataLen,
            byte[] RxData);
        #endregion

        /// <summary>
        /// Each command parses this with byte.Parse, so the device address sent is the byte value
        /// 0.
        /// </summary>
        const string _addr = "00";//设备地址
        /// <summary>通讯端口句柄</summary>
        private static uint Hdle = 0;
        /// <summary>
        /// 指定串口号
        /// </summary>
        /// <param name="com"></param>
        public static bool OpenSendCardCom(string com)
        {
            // Closing any current port first keeps a single handle; without this step the old
            // handle would be overwritten and never closed.
            if (Hdle != 0)                                  //如果串口已经被打开
            {
                CloseSendCardCom();
            }
            //打开串口
            Hdle = CommOpenWithBaut(com.ToUpper(), 9600);
            // CommOpenWithBaut above received the upper-cased port name and 9600 baud. A zero
            // handle means the open failed and leaves Hdle at 0, so later commands report the port
            // as not open.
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
                // The library's close result is not checked. Hdle is cleared anyway, and the
                // method returns true only when a handle was actually open.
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
            // Reset request, sent as command '0' with parameter '0'. Each command method builds
            // the same locals afresh, and TxDataLen 0 means no payload bytes are sent.
            if (Hdle != 0)
            {
                byte _Addr, _Cm, _Pm;
                UInt16 TxDataLen, RxDataLen;
                byte[] TxData = new byte[1024];
                byte[] RxData = new byte[1024];
                byte ReType = 0;
                byte St0, St1, St2;
                //命令
                _Cm = (byte)'0';
                _Pm = (byte)'0';
                St0 = St1 = St2 = 0;
                TxDataLen = 0;
                RxDataLen = 0;
                //设置地址
                _Addr = byte.Parse(_addr, NumberStyles.Number);
                // The return value separates a failed exchange (nonzero) from a device refusal (a
                // reply type other than 'P'), and the two cases get different messages below.
                int ret = ExecuteCommand(Hdle, _Addr, _Cm, _Pm, TxDataLen, TxData, ref ReType, ref St0, ref St1, ref St2, ref RxDataLen, RxData);
                if (ret == 0) //执行成功
                {
                    if (ReType == (byte)'P')
                    {
                        erroeMessage = "INITIALIZE OK";
                        return true;
                    }
                    else
                    {
                        // St1 and St2 are appended as characters, not added as numbers, because
                        // the left operand is already a string. For example, St1 = (byte)'0' and
                        // St2 = (byte)'1' give the code text "01".
                        erroeMessage = "初始化失败：错误代码：" + (char)St1 + (char)St2;
                        return false;
                    }
                }
                else
                {
                    // Reached whenever the library call itself returns nonzero; the status bytes
                    // are not consulted in this case.
                    erroeMessage = "初始化失败：不能连接发卡设备";
                    return false;
                }
            }
            else
            {
                // Hdle is 0 here, either because the port was never opened or because
                // CloseSendCardCom cleared it, and nothing is sent.
                erroeMessage = "初始化失败：串口还没有打开";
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
                byte _Addr, _Cm, _Pm;
                UInt16 TxDataLen, RxDataLen;
                byte[] TxData = new byte[1024];
                byte[] RxData = new byte[1024];
                byte ReType = 0;
                byte St0, St1, St2;
                //命令
                _Cm = (byte)'3';
                // Same request shape as the reset, using command '3' with parameter '1'.
                // AllowCardIn sends the same command with parameter '0'.
                _Pm = (byte)'1';
                St0 = St1 = St2 = 0;
                TxDataLen = 0;
                RxDataLen = 0;
                //设置地址
                _Addr = byte.Parse(_addr, NumberStyles.Number);
                int ret = ExecuteCommand(Hdle, _Addr, _Cm, _Pm, TxDataLen, TxData, ref ReType, ref St0, ref St1, ref St2, ref RxDataLen, RxData);
                if (ret == 0) //执行成功
                {
                    if (ReType == (byte)'P')
                    {
                        erroeMessage = "Prohibition OK";
                        return true;
                    }
                    else
                    {
                        erroeMessage = "禁止进卡出错：错误代码：" + (char)St1 + (char)St2;
                        return false;
                    }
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
                byte _Addr, _Cm, _Pm;
                UInt16 TxDataLen, RxDataLen;
                byte[] TxData = new byte[1024];
                byte[] RxData = new byte[1024];
                byte ReType = 0;
                byte St0, St1, St2;
                //命令
                _Cm = (byte)'3';
                // Parameter '0' here, against '1' in ProhibitionCardIn, is the only difference
                // between the two requests.
                _Pm = (byte)'0';
                St0 = St1 = St2 = 0;
                TxDataLen = 0;
                RxDataLen = 0;
                //设置地址
                _Addr = byte.Parse(_addr, NumberStyles.Number);
                int ret = ExecuteCommand(Hdle, _Addr, _Cm, _Pm, TxDataLen, TxData, ref ReType, ref St0, ref St1, ref St2, ref RxDataLen, RxData);
                if (ret == 0) //执行成功
                {
                    if (ReType == (byte)'P')
                    {
                        erroeMessage = "Allowed card in OK";
                        return true;
                    }
                    else
                    {
                        erroeMessage = "允许前端进卡错误：错误代码：" + (char)St1 + (char)St2;
                        return false;
                    }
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
        /// 移卡到RF位置
        /// </summary>
        /// <param name="erroeMessage">错误信息</param>
        public static bool MoveRFCard(out string erroeMessage)
        {
            if (Hdle != 0)
            {
                byte _Addr, _Cm, _Pm;
                UInt16 TxDataLen, RxDataLen;
                byte[] TxData = new byte[1024];
                byte[] RxData = new byte[1024];
                byte ReType = 0;
                byte St0, St1, St2;
                //命令
                _Cm = (byte)'2';
                // Command '2' with parameter '2'. HoldOutCard sends the same command with
                // parameter '0'.
                _Pm = (byte)'2';
                St0 = St1 = St2 = 0;
                TxDataLen = 0;
                RxDataLen = 0;
                //设置地址
                _Addr = byte.Parse(_addr, NumberStyles.Number);
                int ret = ExecuteCommand(Hdle, _Addr, _Cm, _Pm, TxDataLen, TxData, ref ReType, ref St0, ref St1, ref St2, ref RxDataLen, RxData);
                if (ret == 0) //执行成功
                {
                    if (ReType == (byte)'P')
                    {
                        erroeMessage = "Move RF card in OK";
                        return true;
                    }
                    else
                    {
                        erroeMessage = "移动卡到RF出口错误：错误代码：" + (char)St1 + (char)St2;
                        return false;
                    }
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
        /// 出卡
        /// </summary>
        /// <param name="erroeMessage">错误信息</param>
        public static bool HoldOutCard(out string erroeMessage)
        {
            if (Hdle != 0)
            {
                byte _Addr, _Cm, _Pm;
                UInt16 TxDataLen, RxDataLen;
                byte[] TxData = new byte[1024];
                byte[] RxData = new byte[1024];
                byte ReType = 0;
                byte St0, St1, St2;
                //命令
                _Cm = (byte)'2';
                // Command '2' with parameter '0', the same command that MoveRFCard sends with
                // parameter '2'.
                _Pm = (byte)'0';
                St0 = St1 = St2 = 0;
                TxDataLen = 0;
                RxDataLen = 0;
                //设置地址
                _Addr = byte.Parse(_addr, NumberStyles.Number);
                int ret = ExecuteCommand(Hdle, _Addr, _Cm, _Pm, TxDataLen, TxData, ref ReType, ref St0, ref St1, ref St2, ref RxDataLen, RxData);
                if (ret == 0) //执行成功
                {
                    if (ReType == (byte)'P')
                    {
                        erroeMessage = "Out card OK";
                        return true;
                    }
                    else
                    {
                        erroeMessage = "出卡错误：错误代码：" + (char)St1 + (char)St2;
                        return false;
                    }
                }
                else
                {
                    erroeMessage = "出卡错误：不能连接发卡设备";
                    return false;
                }
            }
            else
            {
                erroeMessage = "出卡错误：串口还没有打开";
                return false;
            }
        }
        /// <summary>
        /// 准备发卡机到RF位置
        /// </summary>
        /// <param name="com">COM</param>
        /// <param name="errorMessage">错误信息</param>
        public static bool ReadyRFCard(string com, out string errorMessage)
        {
            // errorMessage starts empty so the out parameter is assigned on every path. On full
            // success it stays empty, because the step messages are discarded.
            string _errorMessage = "";
            errorMessage = _errorMessage;
            // Steps run in order, and each later step is skipped once one fails. If the port
            // cannot be opened, errorMessage stays empty because OpenSendCardCom reports no text.
            // The port is left open whichever later step fails.
            if (OpenSendCardCom(com))
            {
                if (InitSendCard(out _errorMessage))
                {
                    if (ProhibitionCardIn(out _errorMessage))
                    {
                        if (MoveRFCard(out _errorMessage))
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
