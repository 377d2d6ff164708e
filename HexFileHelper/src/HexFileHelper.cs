using System.Collections.Generic;
using System;
namespace HexFileHelperNamespace
{
    public class HexFileHelper
    {

        /// <param name="hexFileLines"> file lines in the hex file </param>
        /// <returns> A list of AddressDataPair objects (each holding a memory address and 
        /// corresponding data). The returned list can be used as an input to a function 
        /// that programs data into the memory. An AddressDataPair object can be thought 
        /// of as a command to set data in a memory address.</returns>
        public static List<AddressDataPair> GetAddressDataPairListFromHexFile (string[] hexFileLines)
        {
            List<AddressDataPair> addressDataPairs = new List<AddressDataPair>(); // function return value
            string hexFileLineString; // one individual line string of the hex file
            byte[] hexFileLineByteArr; // a converted byte array representing one line in the hex file
            int arrRecordSize; // total size of data programmed by this line
            int arrOffset; // starting address of data programmed by this line
            int arrRecordType; // type of this line
            byte[] recordDataArr; // data programmed by this line
            int arrUpperAddress = 0; // upper 16 address bits from the last extended linear address record

            // for each hex file line, read it into an AddressDataPair object
            foreach (string hexFileLine in hexFileLines)
            {
                hexFileLineString = hexFileLine;

                // parse string to a byte array contains:
                //      total size (one byte) | 
                //          starting address (two bytes, MSB first) | 
                //              type (one byte) | 
                //                  data | skip 
                //                      (variable size depending on line type) | 
                //          check sum (one byte)
                // e.g. :10010000214601360121470136007EFE09D2190140

                if (!hexFileLineString.StartsWith(":"))
                {
                    throw new Exception("Invalid hex file line: " + hexFileLine);
                }
                hexFileLineString = hexFileLineString.Remove(0, 1); // skip starting ':' sign.
                // After the ':' is removed, an odd character count cannot split into whole bytes;
                // rejecting it here keeps HexStringToByteArray reading full pairs.
                if (hexFileLineString.Length % 2 != 0)
                {
                    throw new Exception("hex file line has incorrect number of characters: " + hexFileLine);
                }

                // parse hex file into data based on total size 
                hexFileLineByteArr = HexStringToByteArray(hexFileLineString);
                // A line with fewer than four bytes fails here with an index error, not the
                // messages above.
                arrRecordSize = hexFileLineByteArr[0];
                // The 16-bit offset is big-endian: bytes 01 00 give 1 * 256 + 0 = 256, the line's
                // start address.
                arrOffset = hexFileLineByteArr[1] * 256 + hexFileLineByteArr[2];
                arrRecordType = hexFileLineByteArr[3];
                if (arrRecordType == 0)
                {
                    recordDataArr = new byte[arrRecordSize];
                    // Data starts after the four header bytes; the trailing checksum byte is never
                    // read or verified. A size byte larger than the bytes present makes this copy
                    // throw.
                    Array.Copy(hexFileLineByteArr, 4, recordDataArr, 0, arrRecordSize);
                    addressDataPairs.Add(new AddressDataPair(arrUpperAddress + arrOffset, recordDataArr));
                }
                else if (arrRecordType == 1)
                {
                    // End-of-file record: lines after it are never parsed, even malformed ones.
                    break;
                }
                else if (arrRecordType == 4)
                {
                    // Extended linear address record: its two data bytes are the upper 16 address
                    // bits of the data records that follow.
                    arrUpperAddress = (hexFileLineByteArr[4] * 256 + hexFileLineByteArr[5]) << 16;
                    continue;
                }
                else
                {
                    // Any type other than 0, 1 or 4 aborts the whole parse, so no partial list is
                    // returned.
                    throw new Exception("Unsupported record type: " + arrRecordType);
                }
            }
            return addressDataPairs; // return statement
        }

        private static byte[] GetDataFromPairs(List<AddressDataPair> addressDataPairs)
        {
            int dataSize = GetDataSize(addressDataPairs);
            byte[] dataArr = new byte[dataSize];
            // get data from addressDataPairs into dataArr
            foreach (AddressDataPair addressDataPair in addressDataPairs)
            {
                // Bytes between records stay zero, and where records overlap, later pairs
                // overwrite earlier ones.
                Array.Copy(addressDataPair.data, 0, dataArr, addressDataPair.address, addressDataPair.data.Length);
            }
            return dataArr;
        }
        private static int GetDataSize(List<AddressDataPair> addressDataPairs)
        {
            int dataSize = 0;
            foreach (AddressDataPair addressDataPair in addressDataPairs)
            {
                // Size is the highest end address, not the sum of lengths; pairs at 0 (16 bytes)
                // and 256 (16 bytes) give 272.
                if (addressDataPair.address + addressDataPair.data.Length > dataSize)
                {
                    dataSize = addressDataPair.address + addressDataPair.data.Length;
                }
            }
            return dataSize;
        }
        private static byte[] HexStringToByteArray(string hexString)
        {
            int numberChars = hexString.Length;
            byte[] bytes = new byte[numberChars / 2];
            for (int i = 0; i < numberChars; i += 2)
            {
                // Each pair of characters becomes one byte; a non-hex character makes
                // Convert.ToByte throw a FormatException.
                bytes[i / 2] = Convert.ToByte(hexString.Substring(i, 2), 16);
            }
            return bytes;
        }
    }
    public class AddressDataPair
    {
        public int address;
        public byte[] data;
        public AddressDataPair(int _address, byte[] _data)
        {
            address = _address;
            data = _data;
        }
    }
}
