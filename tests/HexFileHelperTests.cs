/*
 * Checks Intel HEX parsing into address/data pairs. It covers data records, extended linear
 * addresses, the end record, and input that must raise an exception.
 */
using System;
using HexFileHelperNamespace;
using Xunit;

namespace LogicTests
{
    public class HexFileHelperTests
    {
        [Fact]
        public void DataRecordsLandAtTheirAddressesUntilTheEndRecord()
        {
            // A data record, an extended-address record of 0, a second data record, and the end
            // record. The text after the end record is never parsed.
            string[] lines =
            {
                ":0300300002337A1E",
                ":020000040000FA",
                ":02010000AABB98",
                ":00000001FF",
                "not a hex line"
            };

            var pairs = HexFileHelper.GetAddressDataPairListFromHexFile(lines);

            Assert.Equal(2, pairs.Count);
            Assert.Equal(0x0030, pairs[0].address);
            Assert.Equal(new byte[] { 0x02, 0x33, 0x7A }, pairs[0].data);
            Assert.Equal(0x0100, pairs[1].address);
            Assert.Equal(new byte[] { 0xAA, 0xBB }, pairs[1].data);
        }

        [Fact]
        public void AnExtendedLinearAddressRaisesTheRecordsAfterIt()
        {
            // An upper-address value of 0x0001 shifts the next record's 0x0000 offset up by
            // 0x10000.
            var pairs = HexFileHelper.GetAddressDataPairListFromHexFile(new[] { ":020000040001F9", ":02000000AABB99" });

            Assert.Equal(0x10000, pairs[0].address);
        }

        [Theory]
        [InlineData("0300300002337A1E")]
        [InlineData(":0300300002337A1")]
        [InlineData(":00000002FE")]
        public void MalformedLinesThrow(string line)
        {
            Assert.ThrowsAny<Exception>(() => HexFileHelper.GetAddressDataPairListFromHexFile(new[] { line }));
        }
    }
}
