/*
 * Reads and writes byte ranges at given offsets of one file, which is opened read-write with no
 * sharing and created if missing. The instance methods forward to the static ones with the editor
 * itself as the stream. The static ones also serve any FileStream, and ReadBinaryData drains an
 * arbitrary Stream into a byte array.
 */
namespace Velnefen.IO
{
   using System.Collections.Generic;
   using System.IO;

   public sealed class BinaryEditor : FileStream
   {
      #region Public
      public BinaryEditor(string binFilePath)
         : base(binFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)
      {
      }

      /// <summary>
      /// バイナリファイルから指定位置から読み込む
      /// </summary>
      /// <param name="address">読み込み位置</param>
      /// <param name="length">長さ</param>
      /// <returns>バイナリデータ</returns>
      public byte[] Read(long address, int length)
      {
         return BinaryRead(this, address, length);
      }

      /// <summary>
      /// バイナリファイルに指定位置から書き込む
      /// </summary>
      /// <param name="address">書き込み位置</param>
      /// <param name="data">バイナリデータ</param>
      public void Write(long address, byte[] data)
      {
         BinaryWrite(this, address, data);
      }
      #endregion

      #region static method
      /// <summary>
      /// バイナリファイルから指定位置から読み込む
      /// </summary>
      /// <param name="binFileStream">FileStream</param>
      /// <param name="address">読み込み位置</param>
      /// <param name="length">長さ</param>
      /// <returns>バイナリデータ</returns>
      public static byte[] BinaryRead(FileStream binFileStream, long address, int length)
      {
         List<byte> dataArray = new List<byte>();
         // A null stream or a negative address gives an empty array instead of an exception.
         if (binFileStream != null && address > -1)
         {
            // An address at or past the end of the file also gives an empty array.
            if (binFileStream.Length - 1 < address)
               return dataArray.ToArray();

            int len = length;
            // The length is clipped at the end of the file; in a 10-byte file, address 8 with
            // length 5 reads 2 bytes.
            if (address + len > binFileStream.Length)
               len = (int)(binFileStream.Length - address);

            // The reader is not disposed, because disposing a BinaryReader closes its stream.
            BinaryReader br = new BinaryReader(binFileStream);
            binFileStream.Seek(address, SeekOrigin.Begin);
            dataArray.AddRange(br.ReadBytes(len));
            return dataArray.ToArray();
         }
         else
            return dataArray.ToArray();
      }

      /// <summary>
      /// バイナリファイルに書き込む
      /// </summary>
      /// <param name="binFileStream">FileStream</param>
      /// <param name="address">書き込み位置</param>
      /// <param name="data">書き込むバイナリデータ</param>
      public static void BinaryWrite(FileStream binFileStream, long address, byte[] data)
      {
         if (binFileStream != null && address > -1)
         {
            // The writer is likewise left undisposed. The data is written raw with no length
            // prefix, and writing past the end extends the file.
            BinaryWriter bw = new BinaryWriter(binFileStream);
            binFileStream.Seek(address, SeekOrigin.Begin);
            bw.Write(data);
            bw.Flush();
         }
      }
      public static byte[] ReadBinaryData(System.IO.Stream st)
      {
         // Copies in 32 KB chunks until Read returns 0, so the stream's length need not be known.
         byte[] cbData = new byte[0x8000];
         using (System.IO.MemoryStream memory = new System.IO.MemoryStream())
         {
            while (true)
            {
               int cbRead = st.Read(cbData, 0, cbData.Length);
               if (cbRead <= 0)
                  break;
               memory.Write(cbData, 0, cbRead);
            }
            return memory.ToArray();
         }
      }
      #endregion

   } // end of class
}
