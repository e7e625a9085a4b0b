// 示例：机台控制软件的一段——画一幅暗底上有几颗亮芯片的灰度图，像相机帧那样包成 Camera，
// 用 JM1Manager 生成芯片的矩形模板，找出芯片并打印其真实坐标。
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using GALVAVO.JM1Params;
using MibeTec;
using SemiconductorVisionAlgorithm.SemiParams;

// Draws a synthetic 1280×1024 byte frame with four bright dies on a dark background, wraps it as a
// Camera image, and runs JM1Manager's rectangle template search on it. Before the search, each
// drawn die centre is converted to a calibrated position so the printed results can be compared
// with what was found.
const int width = 1280, height = 1024;
const double dieWidth = 0.5, dieHeight = 0.4, pixel = 0.005; // 芯片尺寸（毫米），样例相机 Cam1 每像素 0.005 毫米
(int row, int col)[] dies = { (300, 400), (300, 800), (700, 400), (700, 800) };

byte[] frame = new byte[width * height];
Array.Fill(frame, (byte)30);
// Half-sizes in pixels are 0.4/0.005/2 = 40 rows and 0.5/0.005/2 = 50 columns, so each die covers
// 81 by 101 pixels around its centre and stays inside the frame.
int halfRows = (int)Math.Round(dieHeight / pixel / 2), halfCols = (int)Math.Round(dieWidth / pixel / 2);
foreach (var (row, col) in dies)
    for (int r = row - halfRows; r <= row + halfRows; r++)
        for (int c = col - halfCols; c <= col + halfCols; c++)
            frame[r * width + c] = 200;

var handle = GCHandle.Alloc(frame, GCHandleType.Pinned);
var image = new Camera(width, height, "byte", handle.AddrOfPinnedObject());
handle.Free();

string templateDir = Path.Combine(Path.GetTempPath(), "jm1_example_die");
Directory.CreateDirectory(templateDir);
var jm1 = JM1Manager.Instance;
var ruler = new Point(100, 50); // 拍照时的标尺位置
foreach (var (row, col) in dies)
{
    jm1.get_real_by_pixel("Cam1", "Cam1", ruler, new Point(row, col), out Point expected);
    Console.WriteLine($"画在 行 {row}、列 {col} 的芯片，按标定应在 X={expected.X:F3} Y={expected.Y:F3}");
}
// The template uses the same millimetre sizes that drew the dies, and the same 0.7 value that is
// passed to the search below.
jm1.createShapeTemplate("Cam1", 0, MarkShapeType.Rectangle, new List<double> { dieWidth, dieHeight }, true, 0.7, false, templateDir);
jm1.get_target_pos_nodisp(image, templateDir, "Cam1", ruler, 0.1, 0.1, dieWidth, dieHeight, 0.7,
    out double[] rows, out double[] cols, out _, out double[] overlapRows, out double[] overlapCols, out _,
    out _, out _, out _);

// Matches come back split into regular and overlap-area arrays, so the count adds both; each match
// prints its column as X and its row as Y.
Console.WriteLine($"找到 {rows.Length + overlapRows.Length} 颗芯片（标尺位置 {ruler.X}, {ruler.Y}）：");
for (int i = 0; i < rows.Length; i++)
    Console.WriteLine($"  真实坐标 X={cols[i]:F3} Y={rows[i]:F3}");
for (int i = 0; i < overlapRows.Length; i++)
    Console.WriteLine($"  真实坐标 X={overlapCols[i]:F3} Y={overlapRows[i]:F3}（重叠区）");
