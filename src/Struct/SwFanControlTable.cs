using System.Collections.Generic;

namespace MIRIVO.Bg.PerformanceControl.Model.Struct
{
    /// <summary>
    /// The BIOS fan speed mapping table: byte 0 is the number of rows, then each row is two bytes,
    /// the fan level and its RPM (in hundreds).
    /// </summary>
    public class SwFanControlTable
    {
        public List<int[]> Levels { get; } = new List<int[]>();

        public SwFanControlTable(byte[] table)
        {
            for (int row = 0; row < table[0] && 2 + row * 2 < table.Length; row++)
            {
                Levels.Add(new int[] { table[1 + row * 2], table[2 + row * 2] });
            }
        }
    }
}
