/*
 * Builds and checks Modbus RTU frames as pure byte-array functions with no shared state beyond the
 * constant tables. Each Build method lays out the slave address, the function code and big-endian
 * fields, then WithCrc appends the CRC16. ParseResponse reverses this for a reply: it checks the
 * frame, maps exception replies through ExceptionCodes, and unpacks coil bits or 16-bit registers.
 * FcLabel and Hex turn codes and frames into display text.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace WelvoNex
{
    // ---------------- Modbus RTU 纯函数封装 ----------------
    public static class ModbusCore
    {
        public const int FC_READ_COILS = 0x01;
        public const int FC_READ_DISCRETE = 0x02;
        public const int FC_READ_HOLDING = 0x03;
        public const int FC_READ_INPUT = 0x04;
        public const int FC_WRITE_COIL = 0x05;
        public const int FC_WRITE_REG = 0x06;
        public const int FC_WRITE_MULTI_COILS = 0x0F;
        public const int FC_WRITE_MULTI_REGS = 0x10;

        /// <summary>
        /// Keyed by the byte that follows a function code with its high bit set; ParseResponse
        /// falls back to the raw number for codes not listed here.
        /// </summary>
        public static readonly Dictionary<int, string> ExceptionCodes = new Dictionary<int, string>
        {
            {0x01, "非法功能码"}, {0x02, "非法数据地址"}, {0x03, "非法数据值"},
            {0x04, "从站设备故障"}, {0x05, "确认（正在处理）"}, {0x06, "从站设备忙"},
            {0x08, "存储奇偶性差错"}, {0x0A, "网关路径不可用"}, {0x0B, "网关目标设备响应失败"}
        };

        // 标准 CRC16（多项式 0xA001）
        public static ushort Crc16(byte[] data, int len)
        {
            // Only the first len bytes are hashed, so ParseResponse can leave out a received
            // frame's two trailing CRC bytes; there is no final XOR.
            ushort crc = 0xFFFF;
            for (int i = 0; i < len; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        public static byte[] WithCrc(byte[] body)
        {
            ushort c = Crc16(body, body.Length);
            byte[] r = new byte[body.Length + 2];
            Buffer.BlockCopy(body, 0, r, 0, body.Length);
            // The CRC goes low byte first, the reverse of the big-endian data fields, and
            // ParseResponse reads it back in the same order.
            r[body.Length] = (byte)(c & 0xFF);
            r[body.Length + 1] = (byte)((c >> 8) & 0xFF);
            return r;
        }

        public static byte[] BuildRead(int slave, int fc, int start, int qty)
        {
            // Example: slave 1, function 3, start 0x0102 and quantity 10 give 01 03 01 02 00 0A
            // followed by the two CRC bytes.
            return WithCrc(new byte[] { (byte)slave, (byte)fc, (byte)(start >> 8), (byte)start, (byte)(qty >> 8), (byte)qty });
        }

        public static byte[] BuildWriteReg(int slave, int addr, int value)
        {
            return WithCrc(new byte[] { (byte)slave, FC_WRITE_REG, (byte)(addr >> 8), (byte)addr, (byte)(value >> 8), (byte)value });
        }

        public static byte[] BuildWriteCoil(int slave, int addr, bool on)
        {
            // An ON coil is encoded as FF 00 and OFF as 00 00.
            byte[] b = new byte[6] { (byte)slave, FC_WRITE_COIL, (byte)(addr >> 8), (byte)addr,
                on ? (byte)0xFF : (byte)0, 0x00 };
            return WithCrc(b);
        }

        public static byte[] BuildWriteMultiRegs(int slave, int addr, int[] values)
        {
            // Seven header bytes plus two per register: three values give a 13-byte body with 6 in
            // the byte-count field at index 6.
            byte[] b = new byte[7 + values.Length * 2];
            b[0] = (byte)slave; b[1] = FC_WRITE_MULTI_REGS;
            b[2] = (byte)(addr >> 8); b[3] = (byte)addr;
            int q = values.Length; b[4] = (byte)(q >> 8); b[5] = (byte)q; b[6] = (byte)(q * 2);
            for (int i = 0; i < q; i++)
            {
                b[7 + i * 2] = (byte)((values[i] >> 8) & 0xFF);
                b[8 + i * 2] = (byte)(values[i] & 0xFF);
            }
            return WithCrc(b);
        }

        public static byte[] BuildWriteMultiCoils(int slave, int addr, int[] values)
        {
            int q = values.Length;
            // Rounds up to whole bytes: 10 coils need 2 bytes, values[8] and values[9] land in
            // bits 0 and 1 of the second byte, and the unused high bits stay 0.
            int nb = (q + 7) / 8;
            byte[] b = new byte[7 + nb];
            b[0] = (byte)slave; b[1] = FC_WRITE_MULTI_COILS;
            b[2] = (byte)(addr >> 8); b[3] = (byte)addr;
            b[4] = (byte)(q >> 8); b[5] = (byte)q; b[6] = (byte)nb;
            for (int i = 0; i < nb; i++)
            {
                byte bits = 0;
                for (int k = 0; k < 8; k++)
                {
                    int idx = i * 8 + k;
                    if (idx < q && values[idx] != 0) bits |= (byte)(1 << k);
                }
                b[7 + i] = bits;
            }
            return WithCrc(b);
        }

        public static bool ParseResponse(byte[] raw, int fc, out List<int> values, out string err)
        {
            values = null; err = null;
            // Checks run in order (length, CRC, exception flag, function code), so a corrupt frame
            // is reported as a CRC failure before its contents are read.
            if (raw == null || raw.Length < 5) { err = "帧长度错误"; return false; }
            ushort got = (ushort)(raw[raw.Length - 2] | (raw[raw.Length - 1] << 8));
            if (got != Crc16(raw, raw.Length - 2)) { err = "CRC 校验失败"; return false; }
            int rfc = raw[1];
            if ((rfc & 0x80) != 0)
            { int ec = raw[2]; err = "设备异常响应：" + (ExceptionCodes.ContainsKey(ec) ? ExceptionCodes[ec] : "未知异常码 " + ec) + "（码 " + ec + "）"; return false; }
            if (rfc != fc) { err = "功能码不匹配（期望 " + fc + "，收到 " + rfc + "）"; return false; }
            values = new List<int>();
            if (fc == FC_READ_COILS || fc == FC_READ_DISCRETE)
            {
                // Each data byte yields eight 0/1 entries, lowest bit first, so 2 bytes give 16
                // entries whatever count was requested.
                int n = raw[2];
                for (int i = 0; i < n; i++)
                {
                    byte db = raw[3 + i];
                    for (int k = 0; k < 8; k++) values.Add((db >> k) & 1);
                }
                return true;
            }
            if (fc == FC_READ_HOLDING || fc == FC_READ_INPUT)
            {
                int n = raw[2];
                // Registers are big-endian byte pairs; the i + 1 < n test skips an odd trailing
                // byte.
                for (int i = 0; i + 1 < n; i += 2) values.Add((raw[3 + i] << 8) | raw[4 + i]);
                return true;
            }
            // Write echoes carry no data, so values stays empty and success is returned.
            if (fc == FC_WRITE_COIL || fc == FC_WRITE_REG || fc == FC_WRITE_MULTI_COILS || fc == FC_WRITE_MULTI_REGS) return true;
            err = "无法解析的响应"; return false;
        }

        public static string FcLabel(int fc)
        {
            switch (fc)
            {
                case FC_READ_COILS: return "01 读线圈";
                case FC_READ_DISCRETE: return "02 读离散输入";
                case FC_READ_HOLDING: return "03 读保持寄存器";
                case FC_READ_INPUT: return "04 读输入寄存器";
                case FC_WRITE_COIL: return "05 写单个线圈";
                case FC_WRITE_REG: return "06 写单个寄存器";
                case FC_WRITE_MULTI_COILS: return "15 写多个线圈";
                case FC_WRITE_MULTI_REGS: return "16 写多个寄存器";
                default: return fc.ToString();
            }
        }

        public static string Hex(byte[] data)
        {
            StringBuilder sb = new StringBuilder(data.Length * 3);
            // Gives uppercase two-digit hex separated by single spaces, such as "01 03 00 0A".
            for (int i = 0; i < data.Length; i++) { if (i > 0) sb.Append(' '); sb.Append(data[i].ToString("X2")); }
            return sb.ToString();
        }
    }
}
