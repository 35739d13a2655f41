/*
 * Pairs a byte array with a separately stored integer length.
 */
using System;
using System.Net.Sockets;
using System.IO.Compression;

namespace GarmeLor
{
    struct Packets
    {
        public Byte[] data;
        public int length;
    };
}
