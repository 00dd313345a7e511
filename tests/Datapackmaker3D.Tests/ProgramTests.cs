/*
 * Checks the PMD reader, the texture sampler and the whole converter end to end. Write_Pmd builds
 * a small model file byte by byte in a fresh temp folder, with records from Mat, and Write_Image
 * saves PNG textures. The tests then load these through Model and Material_Image, or run the built
 * executable under mono and read the setblock commands it writes. The end-to-end test needs a
 * datapacks/printer/data/printer/functions folder beside the executable and leaves its output
 * there.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using Datapackmaker3D;
using Xunit;

namespace Datapackmaker3D.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// The texture path uses a backslash and carries a sphere map after the asterisk. The
        /// reader keeps only the part before the asterisk.
        /// </summary>
        private static readonly string Textured = "tex\\色.png*a.sph";

        /// <summary>
        /// Writes a .pmd into a new folder: one triangle a material, the k-th at z = k, with
        /// corners (0, -2), (10, -2), (0, 20) and UVs (0, -1), (1, 0), (0, 1).
        /// </summary>
        private static string Write_Pmd(string name, params Tuple<float[], string>[] materials)
        {
            // A new GUID folder per call lets the same file name be reused without clashes.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // Header: the three magic bytes, a float version, then 276 zero bytes filling the
            // fixed-size name and comment fields.
            w.Write(Encoding.ASCII.GetBytes("Pmd"));
            w.Write(1f);
            w.Write(new byte[276]);
            w.Write(materials.Length * 3);
            float[,] corners = { { 0, -2, 0, -1 }, { 10, -2, 1, 0 }, { 0, 20, 0, 1 } };
            for (int k = 0; k < materials.Length; k++)
            {
                for (int c = 0; c < 3; c++)
                {
                    // Each vertex has position, normal (0, 0, 1) and UV. Corner c of triangle k
                    // gets z = k, so each material's triangle lies on its own layer.
                    foreach (float f in new float[] { corners[c, 0], corners[c, 1], k, 0, 0, 1, corners[c, 2], corners[c, 3] }) w.Write(f);
                    // Two zero bone indices, weight byte 100 and edge flag 0 complete the fixed
                    // vertex size. Without them every later record would be read out of place.
                    w.Write(new byte[] { 0, 0, 0, 0, 100, 0 });
                }
            }
            w.Write(materials.Length * 3);
            // Indices simply run 0, 1, 2, … so that triangle k uses vertices 3k to 3k+2.
            for (int i = 0; i < materials.Length * 3; i++) w.Write((ushort)i);
            w.Write(materials.Length);
            foreach (var m in materials)
            {
                // The caller's RGBA comes first. It is followed by a shininess of 5 and two fixed
                // colour triples, which Model_reads_a_pmd checks as spe and emi.
                foreach (float f in m.Item1.Concat(new float[] { 5, 0.1f, 0.2f, 0.3f, 0.4f, 0.5f, 0.6f })) w.Write(f);
                w.Write(new byte[] { 255, 1 });
                w.Write(3);
                byte[] filename = new byte[20];
                // Shift_JIS keeps the non-ASCII texture name readable. The name is cut at 20 bytes
                // and zero-padded to fill the fixed field.
                byte[] bytes = Encoding.GetEncoding("shift_jis").GetBytes(m.Item2);
                Array.Copy(bytes, filename, Math.Min(20, bytes.Length));
                w.Write(filename);
            }
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, ms.ToArray());
            return path;
        }

        /// <summary>
        /// Turns 0–255 channels into the 0–1 floats the file stores, with alpha always 1. For
        /// example, 51 becomes 0.2.
        /// </summary>
        private static Tuple<float[], string> Mat(int r, int g, int b, string filename = "")
        {
            return Tuple.Create(new float[] { r / 255f, g / 255f, b / 255f, 1f }, filename);
        }

        private static void Write_Image(string path, Color[,] pixels)
        {
            // The array is indexed [row, column], so dimension 1 is the width and dimension 0 the
            // height.
            using (var bitmap = new Bitmap(pixels.GetLength(1), pixels.GetLength(0)))
            {
                for (int y = 0; y < pixels.GetLength(0); y++)
                    for (int x = 0; x < pixels.GetLength(1); x++)
                        bitmap.SetPixel(x, y, pixels[y, x]);
                bitmap.Save(path, ImageFormat.Png);
            }
        }

        [Fact]
        public void Converts_a_model_into_the_printer_function()
        {
            string model = Write_Pmd("model.pmd", Mat(134, 31, 32), Mat(255, 255, 255, Textured), Mat(42, 44, 139, "sphere.sph"));
            Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(model), "tex"));
            Write_Image(Path.Combine(Path.GetDirectoryName(model), "tex", "色.png"), new Color[,]
            {
                { Color.FromArgb(69, 86, 36), Color.FromArgb(225, 164, 20) },
                { Color.FromArgb(235, 240, 248), Color.FromArgb(235, 240, 248) }
            });
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Datapackmaker3D.exe");
            string functions = Path.Combine(Path.GetDirectoryName(exe), "datapacks", "printer", "data", "printer", "functions");
            // A leftover file proves the converter clears the folder. WriteAllText throws if the
            // functions folder does not already exist.
            File.WriteAllText(Path.Combine(functions, "old.mcfunction"), "say old");

            var start = new ProcessStartInfo("mono", "\"" + exe + "\" \"" + model + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(start))
            {
                // Closing input gives the program end-of-input, so a console read returns at once
                // instead of hanging the test.
                process.StandardInput.Close();
                // Reading all output before WaitForExit keeps a full output pipe from blocking
                // both processes.
                Assert.Equal("end", process.StandardOutput.ReadToEnd().Trim());
                process.WaitForExit();
            }

            Assert.Equal(new[] { "printer.mcfunction" }, Directory.GetFiles(functions).Select(Path.GetFileName));
            var lines = File.ReadAllLines(Path.Combine(functions, "printer.mcfunction")).Select(l => l.Split(' ')).ToArray();
            Assert.All(lines, l => Assert.Equal("setblock", l[0]));
            Assert.Equal(-63, lines.Min(l => int.Parse(l[2])));
            // Corner (10, -2, 0): x is mirrored and scaled by 379 / 20, and the lowest y sits at -63.
            Assert.Contains("setblock -189 -63 0 minecraft:red_concrete", lines.Select(l => string.Join(" ", l)));
            // Lists the distinct blocks placed at a given z, sorted so the comparison does not
            // depend on output order.
            Func<string, string[]> blocks = z => lines.Where(l => l[3] == z).Select(l => l[4]).Distinct().OrderBy(b => b).ToArray();
            Assert.Equal(new[] { "minecraft:red_concrete" }, blocks("0"));
            // Layer z = 1 scales to 18.95 and is written as 18. It takes the texture's colours
            // rather than the material's white. The sphere-only material at z = 2 (37.9 → 37)
            // keeps its own blue.
            Assert.Equal(new[] { "minecraft:green_concrete", "minecraft:white_concrete", "minecraft:yellow_concrete" }, blocks("18"));
            Assert.Equal(new[] { "minecraft:blue_concrete" }, blocks("37"));
        }

        [Fact]
        public void Model_reads_a_pmd()
        {
            // Nine vertices and nine indices come from three one-triangle materials. The y values
            // span from -2 to 20, giving min and max.
            var model = new Model(Write_Pmd("model.pmd", Mat(51, 102, 153), Mat(0, 0, 0, Textured), Mat(0, 0, 0, "tex.bmp")));

            Assert.Equal(9, model.pMD_Vecs.Length);
            Assert.Equal(9, model.face_index.Length);
            Assert.Equal(3, model.pMD_Materials.Length);
            Assert.Equal(20, model.max);
            Assert.Equal(-2, model.min);
            Assert.Equal(new float[] { 10, -2, 1 }, new[] { model.pMD_Vecs[4].pos.x, model.pMD_Vecs[4].pos.y, model.pMD_Vecs[4].pos.z });
            // Vertex 4 is corner 1 of triangle 1, written with UV (1, 0). A u of 1 reads back as
            // 0.999.
            Assert.Equal(new float[] { 0.999f, 0 }, new[] { model.pMD_Vecs[4].uv.u, model.pMD_Vecs[4].uv.v });
            Assert.Equal(8, model.face_index[8]);
            PMD_Material material = model.pMD_Materials[0];
            Assert.Equal(new float[] { 0.2f, 0.4f, 0.6f, 1f }, new[] { material.material.face.r, material.material.face.g, material.material.face.b, material.material.face.a });
            Assert.Equal(new float[] { 0.3f, 0.6f, 0 }, new[] { material.material.spe.b, material.material.emi.b, material.material.emi.a });
            Assert.Equal(3, material.count);
            // The first material has no texture, so its field is all zeros and reads as an empty
            // name.
            Assert.Equal(new[] { "", "tex\\色.png", "tex.bmp" }, model.pMD_Materials.Select(m => m.filename));
        }

        [Fact]
        public void Model_leaves_another_extension_unread()
        {
            // The bytes are a valid PMD, so only the .pmx extension keeps the reader from loading
            // them.
            var model = new Model(Write_Pmd("model.pmx", Mat(0, 0, 0)));

            Assert.Null(model.pMD_Vecs);
            Assert.Null(model.face_index);
            Assert.Null(model.pMD_Materials);
        }

        [Fact]
        public void Get_Color_reads_the_pixel_at_the_uv()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
            Write_Image(path, new Color[,]
            {
                { Color.FromArgb(10, 20, 30), Color.FromArgb(40, 50, 60), Color.FromArgb(70, 80, 90) },
                { Color.FromArgb(100, 110, 120), Color.FromArgb(130, 140, 150), Color.FromArgb(160, 170, 180) }
            });
            var image = new Material_Image(path);

            // Channels come back as 0–1 floats and are scaled back to 0–255 to compare with the
            // written pixels.
            Func<UV, int[]> rgb = uv => { ARGB c = image.Get_Color(uv); return new[] { c.r, c.g, c.b }.Select(v => (int)Math.Round(v * 255)).ToArray(); };
            // In the 3×2 image, u 0.5 gives column 1 (1.5) and v 0.2 gives row 0 (0.4). Then (0.9,
            // 0.9) gives column 2 and row 1, so v counts down from the top row.
            Assert.Equal(new[] { 40, 50, 60 }, rgb(new UV(0.5f, 0.2f)));
            Assert.Equal(new[] { 160, 170, 180 }, rgb(new UV(0.9f, 0.9f)));
        }
    }
}
