namespace garviRa
{
    using System.Globalization;
    using System.IO;
    using System.Text;

    class Assembly
    {
        /// <summary>
        /// Reads the file at the given path and returns its bytes as a hexadecimal string.
        /// </summary>
        /// <param name="assemblyPath"></param>
        /// <returns></returns>
        public static string GetAssemblyBits(string assemblyPath)
        {
            var hash = new StringBuilder();
            hash.Append("0x");
            // FileShare.Read lets other readers open the file at the same time while writes are
            // blocked.
            using (var stream = new System.IO.FileStream(assemblyPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Reads one byte at a time and appends two upper-case hex digits per byte, so the
                // string is 2 + 2n characters long.
                var b = stream.ReadByte();
                while (b > -1)
                {
                    hash.Append(b.ToString("X2", CultureInfo.InvariantCulture));
                    b = stream.ReadByte();
                }
            }
            return hash.ToString();
        }

    }
}
