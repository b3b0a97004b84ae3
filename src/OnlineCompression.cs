/*
 * Gzip-compresses state frames at the fastest level and inflates them in 4 KB chunks, counting
 * bytes as it goes.
 */
using System.IO;
using ICSharpCode.SharpZipLib.GZip;

namespace FentaTra
{
    /// <summary>
    /// Gzip wrapping for network state frames. A hard decompressed cap
    /// prevents a packet from expanding into an oversized object.
    /// </summary>
    public static class OnlineCompression
    {
        public static byte[] Encode(byte[] data)
        {
            using(var output=new MemoryStream())
            {
                // IsStreamOwner=false leaves the MemoryStream open once disposing the gzip stream
                // writes its trailer, so ToArray afterwards gets complete data.
                using(var gzip=new GZipOutputStream(output)){gzip.IsStreamOwner=false;gzip.SetLevel(1);gzip.Write(data,0,data.Length);}    
                return output.ToArray();
            }
        }

        public static byte[] Decode(byte[] data,int count)
        {
            using(var source=new MemoryStream(data,0,count))
            using(var gzip=new GZipInputStream(source))
            using(var output=new MemoryStream())
            {
                var buffer=new byte[4096];int read;
                while((read=gzip.Read(buffer,0,buffer.Length))>0)
                {
                    // Checked before writing: exactly 65536 bytes pass, and one more byte throws.
                    if(output.Length+read>65536L)throw new InvalidDataException("Oversized network state");
                    output.Write(buffer,0,read);
                }
                return output.ToArray();
            }
        }
    }
}
