using System;
using System.Text;
using UnityEngine;
/// <summary>
/// Table-driven CRC32 with one 256 entry lookup table per instance, built in the constructor.
/// </summary>
public class Crc32
{
  uint[] table;

  public uint ComputeChecksum(byte[] bytes)
  {
    uint crc = 0xffffffff;
    for (int i = 0; i < bytes.Length; ++i)
    {
      // Low byte of the running value XORed with the input byte picks the table entry.
      byte index = (byte)((crc & 0xff) ^ bytes[i]);
      crc = (crc >> 8) ^ table[index];
    }
    return ~crc; //note the binary not, this is part of the CRC32 spec
  }

  public byte[] ComputeChecksumBytes(byte[] bytes)
  {
    // Byte order follows BitConverter, which is the machine's endianness.
    return BitConverter.GetBytes(ComputeChecksum(bytes));
  }

  public Crc32()
  {
    const uint poly = 0xedb88320; //standard CRC32 polynomial in reflected form
    table = new uint[256];
    uint temp = 0;
    for (uint i = 0; i < table.Length; ++i)
    {
      temp = i;
      // Eight shifts, one per bit of the byte, give each table entry.
      for (int j = 8; j > 0; --j)
      {
        if ((temp & 1) == 1)
        {
          temp = (temp >> 1) ^ poly;
        }
        else
        {
          temp >>= 1;
        }
      }
      table[i] = temp;
    }
  }
}
