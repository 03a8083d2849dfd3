using System.IO;
using System.Linq;


namespace File_Functions
{

    public class File_Handler
    {
        /// <summary>
        /// Find a file by name in the directory or below it
        /// </summary>
        /// <returns>full path of the file, null when there is none</returns>
        public static string FindFile(string directory, string fileName)
        {
            if (!Directory.Exists(directory))
                return null;

            return Directory.GetFiles(directory, fileName, SearchOption.AllDirectories).FirstOrDefault();
        }
    }
}
