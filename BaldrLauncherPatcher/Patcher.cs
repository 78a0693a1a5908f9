using System;
using System.IO;
using System.Security.Cryptography;

namespace BaldrPatcher
{
    /// <summary>
    /// Block-based patching. The signature is the block size and the MD5 of each block of the old
    /// file; the delta is a list of records: a copy of block i of the old file (CopyRecord), or new bytes (any other record byte).
    /// </summary>
    public static class Patcher
    {
        public const int BlockSize = 1024;
        public const byte CopyRecord = 0;

        public static void BuildSignatureFile(string oldFilePath, string signatureFilePath)
        {
            using var input = File.OpenRead(oldFilePath);
            using var writer = new BinaryWriter(File.Create(signatureFilePath));
            writer.Write(BlockSize);
            var block = new byte[BlockSize];
            int read;
            while ((read = input.ReadAtLeast(block, BlockSize, throwOnEndOfStream: false)) > 0)
                writer.Write(MD5.HashData(block.AsSpan(0, read)));
        }

        public static void ApplyPatch(string targetFilePath, string signatureFilePath, string deltaFilePath, string resultFilePath)
        {
            int blockSize;
            using (var signature = new BinaryReader(File.OpenRead(signatureFilePath)))
                blockSize = signature.ReadInt32();

            using var old = File.OpenRead(targetFilePath);
            using var delta = new BinaryReader(File.OpenRead(deltaFilePath));
            using var result = File.Create(resultFilePath);
            var block = new byte[blockSize];
            while (delta.BaseStream.Position < delta.BaseStream.Length)
            {
                if (delta.ReadByte() == CopyRecord)
                {
                    old.Position = (long)delta.ReadInt32() * blockSize;
                    result.Write(block, 0, old.ReadAtLeast(block, blockSize, throwOnEndOfStream: false));
                }
                else
                {
                    result.Write(delta.ReadBytes(delta.ReadInt32()));
                }
            }
        }
    }
}
