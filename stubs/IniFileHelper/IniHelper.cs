// 本文件是本项目对 IniFileHelper 库的替代实现（原库无法获得）：只含 src/ 调用的成员。
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IniFileHelper
{
    /// <summary>读取 INI 文件：[节] 与 键=值，; 或 # 开头的行为注释</summary>
    public static class IniHelper
    {
        /// <summary>按文件中的顺序返回所有节名</summary>
        public static List<string> GetAllSectionNames(string iniPath)
        {
            return ReadLines(iniPath).Where(IsSection).Select(l => l.Substring(1, l.Length - 2).Trim()).ToList();
        }

        /// <summary>按文件中的顺序返回某节的所有键和值；节不存在时抛出异常</summary>
        public static void GetAllKeyValues(string section, out string[] keys, out string[] values, string iniPath)
        {
            var k = new List<string>();
            var v = new List<string>();
            bool found = false, inSection = false;
            foreach (string line in ReadLines(iniPath))
            {
                if (IsSection(line))
                {
                    inSection = line.Substring(1, line.Length - 2).Trim() == section;
                    found |= inSection;
                    continue;
                }
                int eq = line.IndexOf('=');
                if (!inSection || eq <= 0) continue;
                k.Add(line.Substring(0, eq).Trim());
                v.Add(line.Substring(eq + 1).Trim());
            }
            if (!found) throw new KeyNotFoundException("INI 文件中没有节 [" + section + "]：" + iniPath);
            keys = k.ToArray();
            values = v.ToArray();
        }

        private static bool IsSection(string line) => line.StartsWith("[") && line.EndsWith("]");

        private static IEnumerable<string> ReadLines(string iniPath) =>
            File.ReadAllLines(iniPath).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith(";") && !l.StartsWith("#"));
    }
}
