/*
 * Checks the Modbus RTU frame helpers against known frames: the builders for each function code
 * append the CRC, ParseResponse turns a reply into values or a reason for refusing it, and FcLabel
 * names codes. Frames are written as space-separated hex and turned into bytes by Bytes, so
 * expected values read like lines of the frame log.
 */
using System.Collections.Generic;
using Xunit;

namespace WelvoNex.Tests
{
    // Job 16 (ModbusCore) and the frame-log rules of job 13.
    public class ModbusCoreTests
    {
        static byte[] Bytes(string hex)
        {
            string[] parts = hex.Split(' ');
            byte[] b = new byte[parts.Length];
            for (int i = 0; i < parts.Length; i++) b[i] = System.Convert.ToByte(parts[i], 16);
            return b;
        }

        [Fact]
        public void BuildersFrameEachFunctionWithCrc()
        {
            // The help text's known-good reply carries the CRC F8 0D, low byte first.
            Assert.Equal(0x0DF8, ModbusCore.Crc16(Bytes("01 03 02 01 23"), 5));
            // WithCrc appends the CRC low byte first, so 0x0DF8 becomes F8 0D.
            Assert.Equal("01 03 02 01 23 F8 0D", ModbusCore.Hex(ModbusCore.WithCrc(Bytes("01 03 02 01 23"))));
            // A read frame is slave, function, then start and count as big-endian 16-bit values,
            // then the CRC.
            Assert.Equal("01 03 00 00 00 01 84 0A", ModbusCore.Hex(ModbusCore.BuildRead(1, ModbusCore.FC_READ_HOLDING, 0, 1)));
            Assert.Equal("01 01 00 13 00 25 0C 14", ModbusCore.Hex(ModbusCore.BuildRead(1, ModbusCore.FC_READ_COILS, 0x13, 0x25)));
            Assert.Equal("01 06 00 50 A5 5A 72 B0", ModbusCore.Hex(ModbusCore.BuildWriteReg(1, 0x50, 0xA55A)));
            // A single coil write sends FF 00 for on and 00 00 for off.
            Assert.Equal("11 05 00 AC FF 00 4E 8B", ModbusCore.Hex(ModbusCore.BuildWriteCoil(0x11, 0xAC, true)));
            Assert.Equal("11 05 00 AC 00 00 0F 7B", ModbusCore.Hex(ModbusCore.BuildWriteCoil(0x11, 0xAC, false)));
            // A multi-register write carries start 1, count 2, byte count 4, then each value
            // big-endian.
            Assert.Equal("11 10 00 01 00 02 04 00 0A 01 02 C6 F0",
                ModbusCore.Hex(ModbusCore.BuildWriteMultiRegs(0x11, 1, new[] { 0x000A, 0x0102 })));
            // Ten coils take two bytes; the first coil is bit 0 and the padding stays zero.
            Assert.Equal("11 0F 00 13 00 0A 02 CD 01 BF 0B",
                ModbusCore.Hex(ModbusCore.BuildWriteMultiCoils(0x11, 0x13, new[] { 1, 0, 1, 1, 0, 0, 1, 1, 1, 0 })));
        }

        [Fact]
        public void ParseResponseReadsRegistersCoilsAndWriteEchoes()
        {
            List<int> v; string err;
            // A holding read of 0x0123 yields the single value 291 and no error.
            Assert.True(ModbusCore.ParseResponse(Bytes("01 03 02 01 23 F8 0D"), ModbusCore.FC_READ_HOLDING, out v, out err));
            Assert.Equal(new[] { 0x0123 }, v);
            Assert.Null(err);

            // The coil byte 05 is 0000 0101, read from bit 0 up, so eight coils come back as
            // 1,0,1,0,0,0,0,0.
            Assert.True(ModbusCore.ParseResponse(ModbusCore.WithCrc(Bytes("01 01 01 05")), ModbusCore.FC_READ_COILS, out v, out err));
            Assert.Equal(new[] { 1, 0, 1, 0, 0, 0, 0, 0 }, v);

            // A write reply echoes the request, so the request frame itself parses as a valid
            // reply with no values.
            Assert.True(ModbusCore.ParseResponse(ModbusCore.BuildWriteReg(1, 0x07D0, 5), ModbusCore.FC_WRITE_REG, out v, out err));
            Assert.Empty(v);
        }

        [Fact]
        public void ParseResponseRefusesBadFramesWithTheirReason()
        {
            List<int> v; string err;
            // 0x83 is function 3 with the exception bit 0x80 set, and the code byte 2 is named in
            // the reason.
            Assert.False(ModbusCore.ParseResponse(ModbusCore.WithCrc(Bytes("01 83 02")), ModbusCore.FC_READ_HOLDING, out v, out err));
            Assert.Equal("设备异常响应：非法数据地址（码 2）", err);

            // Only the last CRC byte differs from the good frame above.
            Assert.False(ModbusCore.ParseResponse(Bytes("01 03 02 01 23 F8 0E"), ModbusCore.FC_READ_HOLDING, out v, out err));
            Assert.Equal("CRC 校验失败", err);

            // A good holding reply is refused when an input read was expected; the reason gives
            // both codes in decimal.
            Assert.False(ModbusCore.ParseResponse(Bytes("01 03 02 01 23 F8 0D"), ModbusCore.FC_READ_INPUT, out v, out err));
            Assert.Equal("功能码不匹配（期望 4，收到 3）", err);

            // A four-byte frame is refused for its length and leaves the values null, not empty.
            Assert.False(ModbusCore.ParseResponse(Bytes("01 03 F8 0D"), ModbusCore.FC_READ_HOLDING, out v, out err));
            Assert.Equal("帧长度错误", err);
            Assert.Null(v);
        }

        [Fact]
        public void FcLabelNamesCodesInDecimal()
        {
            // A code is shown as two decimal digits plus its name, so 0x10 is 16; an unknown code
            // is just its number.
            Assert.Equal("03 读保持寄存器", ModbusCore.FcLabel(ModbusCore.FC_READ_HOLDING));
            Assert.Equal("16 写多个寄存器", ModbusCore.FcLabel(ModbusCore.FC_WRITE_MULTI_REGS));
            Assert.Equal("7", ModbusCore.FcLabel(7));
        }
    }
}
