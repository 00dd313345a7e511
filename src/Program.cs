/*
 * Turns a PMD model file into a Minecraft function file of setblock commands that fill the model's
 * triangles with coloured blocks. Model reads the whole file into vertices, a flat index list and
 * materials. Main then walks the materials in order, and each material takes the next run of
 * indices as triangles. For each triangle it samples points across the surface and picks a block
 * for each point. The block comes from the texture pixel at the interpolated UV, through
 * Material_Image, or from the material's diffuse colour. Each point becomes one command.
 */
using System;
using System.IO;
using System.Reflection;
using System.Drawing;
using System.Drawing.Imaging;

namespace Datapackmaker3D
{

    /// <summary>
    /// Parses a PMD file by fixed byte offsets into three arrays. Main indexes pMD_Vecs through
    /// face_index, and reads face_index in runs whose lengths come from each material's count.
    /// </summary>
    public class Model
    {
        public PMD_Vec[] pMD_Vecs;
        public PMD_Material[] pMD_Materials;
        public int[] face_index;
        public string dir;
        /// <summary>
        /// These start as sentinels and end as the largest and smallest vertex y. Main uses max as
        /// the divisor that scales all three axes, and min to shift the model's base.
        /// </summary>
        public double max = -9999;
        public double min = 9999;

        public Model(string filename)
        {
            // The extension is compared without case. Any other extension returns early and leaves
            // the arrays null.
            if (Path.GetExtension(filename).ToLowerInvariant() != ".pmd") return;
            // Texture file names in materials are resolved against this folder.
            dir = Path.GetDirectoryName(filename);

            using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                byte[] pmd = new byte[fs.Length];
                fs.Read(pmd, 0, pmd.Length);
                fs.Close();
                // The vertex count is a little-endian int at bytes 283–286, and the vertex records
                // start right after it at 287.
                int vecs = Read(pmd, 283, 286);
                pMD_Vecs = new PMD_Vec[vecs];
                int start_vec = 287;

                for (int i = 0; i < vecs; i++)
                {
                    // Each vertex is a 38-byte record: position (12 bytes), normal (12), UV (8),
                    // two 2-byte bone indices, then one weight byte and one flag byte. For
                    // example, the second vertex starts at 287 + 38 = 325.
                    pMD_Vecs[i] = new PMD_Vec
                        (new Vec(Cut(pmd, start_vec, start_vec + 11)),
                         new Vec(Cut(pmd, start_vec + 12, start_vec + 23)),
                         new UV(Cut(pmd, start_vec + 24, start_vec + 31)),
                         new int[] { Read(pmd, start_vec + 32, start_vec + 33), Read(pmd, start_vec + 34, start_vec + 35) },
                         pmd[start_vec + 36], pmd[start_vec + 37]);
                    max = Math.Max(pMD_Vecs[i].pos.y, max);
                    min = Math.Min(pMD_Vecs[i].pos.y, min);
                    start_vec += 38;
                }

                // The index count follows the last vertex. It counts single indices, not
                // triangles.
                vecs = Read(pmd, start_vec, start_vec + 3);
                start_vec += 4;
                face_index = new int[vecs];
                // Each index is 2 bytes, so one pass reads one triangle of three indices from 6
                // bytes.
                for (int i = 0; i < vecs; i += 3)
                {
                    face_index[i] = Read(pmd, start_vec, start_vec + 1);
                    face_index[i + 1] = Read(pmd, start_vec + 2, start_vec + 3);
                    face_index[i + 2] = Read(pmd, start_vec + 4, start_vec + 5);
                    start_vec += 6;
                }

                // The material count follows the last index.
                vecs = Read(pmd, start_vec, start_vec + 3);
                start_vec += 4;
                pMD_Materials = new PMD_Material[vecs];
                for (int i = 0; i < vecs; i++)
                {
                    // Each material is a 70-byte record: diffuse colour as four floats (16 bytes),
                    // power float at +16, specular and emissive as three floats each, toon and
                    // edge bytes, the 4-byte index count at +46, and a 20-byte file name at +50.
                    pMD_Materials[i] = new PMD_Material(
                        new Material(new ARGB(Cut(pmd, start_vec, start_vec + 15)), BitConverter.ToSingle(pmd, start_vec + 16),
                        new ARGB(Cut(pmd, start_vec + 20, start_vec + 31)), new ARGB(Cut(pmd, start_vec + 32, start_vec + 43))),
                        pmd[start_vec + 44], pmd[start_vec + 45], Read(pmd, start_vec + 46, start_vec + 49), Cut(pmd, start_vec + 50, start_vec + 69));
                    start_vec += 70;
                }

            }
        }

        /// <summary>
        /// Builds an int from data[start..end] with the lowest byte first, by shifting in bytes
        /// from the end down. For example, bytes {0x34, 0x12} give 0x1234.
        /// </summary>
        private int Read(byte[] data, int start, int end)
        {
            int ret = 0;
            for (int i = end; i >= start; i--)
            {
                ret <<= 8;
                ret += data[i];
            }
            return ret;
        }

        /// <summary>
        /// Copies data[start..end], both ends included. The two Cut copies below do the same.
        /// </summary>
        private byte[] Cut(byte[] data, int start, int end)
        {
            byte[] ret = new byte[end - start + 1];
            for (int i = start; i <= end; i++)
            {
                ret[i - start] = data[i];
            }
            return ret;
        }
    }

    /// <summary>
    /// Holds one texture as BMP bytes so pixels can be read by computed offsets.
    /// </summary>
    public class Material_Image
    {
        byte[] data;
        int width;
        int height;

        /// <summary>
        /// Drawing into a new Bitmap and saving it as BMP gives a known pixel layout whatever the
        /// source format was.
        /// </summary>
        public Material_Image(string filename)
        {
            using (var image = Image.FromFile(filename))
            using (Bitmap bitmap = new Bitmap(image))
            using (MemoryStream tmp = new MemoryStream())
            {
                bitmap.Save(tmp, ImageFormat.Bmp);
                data = tmp.ToArray();
                width = bitmap.Width;
                height = bitmap.Height;
            }
        }

        public ARGB Get_Color(UV uv)
        {
            // UV is kept from 0 to 0.999 on load, so u * width stays below width and the pixel
            // index stays in range.
            int[] p = new int[] { (int)(uv.u * width), (int)(uv.v * height) };
            // The BMP data starts after a 54-byte header with 4 bytes per pixel, and rows are
            // stored bottom-up, so image row p[1] is at data row height − p[1] − 1. For example,
            // width 4, height 2 and uv (0.5, 0) give p = (2, 0) and start = 54 + 8 + 1·16 = 78.
            int start = 54 + p[0] * 4 + (height - p[1] - 1) * width * 4;
            // The pixel bytes are in blue, green, red order, which the two-argument ARGB
            // constructor expects. Only three bytes are passed, so alpha stays 0.
            return new ARGB(Cut(data, start, start + 2), 0);
        }


        private byte[] Cut(byte[] data, int start, int end)
        {
            byte[] ret = new byte[end - start + 1];
            for (int i = start; i <= end; i++)
            {
                ret[i - start] = data[i];
            }
            return ret;
        }
    }

    public class Vec
    {
        public float x;
        public float y;
        public float z;

        /// <summary>
        /// Reads three floats from 12 bytes, in the machine's byte order.
        /// </summary>
        public Vec(byte[] bytes) 
        {
            x = BitConverter.ToSingle(bytes, 0);
            y = BitConverter.ToSingle(bytes, 4);
            z = BitConverter.ToSingle(bytes, 8);
        }

        public Vec(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vec operator *(Vec a, float b) { return new Vec(a.x * b, a.y * b, a.z * b); }
        public static Vec operator +(Vec a, Vec b) { return new Vec(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vec operator -(Vec a, Vec b) { return new Vec(a.x - b.x, a.y - b.y, a.z - b.z); }
    }

    public class UV
    {
        public float u;
        public float v;

        /// <summary>
        /// Values built with the operators below are not clamped, so differences between UVs may be
        /// negative.
        /// </summary>
        public UV(byte[] bytes) 
        {
            // The cap at 0.999 keeps texture lookups inside the image when a UV is 1.0, and
            // negative values are raised to 0.
            u = Math.Max(0f, Math.Min(0.999f, BitConverter.ToSingle(bytes, 0)));
            v = Math.Max(0f, Math.Min(0.999f, BitConverter.ToSingle(bytes, 4)));
        }

        public UV(float u, float v)
        {
            this.u = u;
            this.v = v;
        }

        public static UV operator +(UV a, UV b) { return new UV(a.u + b.u, a.v + b.v); }
        public static UV operator -(UV a, UV b) { return new UV(a.u - b.u, a.v - b.v); }
        public static UV operator *(UV a, float b) { return new UV(a.u * b, a.v * b); }
    }

    public class Material
    {
        public ARGB face;
        public float power;
        public ARGB spe;
        public ARGB emi;

        public Material(ARGB face, float power, ARGB spe, ARGB emi)
        {
            this.face = face;
            this.power = power;
            this.spe = spe;
            this.emi = emi;
        }
    }

    public class ARGB
    {
        public float r;
        public float g;
        public float b;
        public float a;

        /// <summary>
        /// Takes 12 or 16 bytes of floats. Alpha is set only when 16 bytes are given.
        /// </summary>
        public ARGB(byte[] bytes)
        {
            r = BitConverter.ToSingle(bytes, 0);
            g = BitConverter.ToSingle(bytes, 4);
            b = BitConverter.ToSingle(bytes, 8);
            if (bytes.Length == 16)
            {
                a = BitConverter.ToSingle(bytes, 12);
            }
        }

        /// <summary>
        /// The int only picks this overload. It reads 0–255 bytes in blue, green, red order and
        /// scales each to 0–1.
        /// </summary>
        public ARGB(byte[] bytes, int dummy)
        {
            r = (float)bytes[2] / 255;
            g = (float)bytes[1] / 255;
            b = (float)bytes[0] / 255;
            if (bytes.Length == 4)
            {
                a = (float)bytes[3] / 255;
            }
        }
    }

    public class PMD_Vec
    {
        public Vec pos;
        public Vec normal;
        public UV uv;
        public int[] bone;
        public byte weight;
        public byte flag;

        public PMD_Vec(Vec pos, Vec normal, UV uv, int[] bone, byte weight, byte flag)
        {
            this.pos = pos;
            this.normal = normal;
            this.uv = uv;
            this.bone = bone;
            this.weight = weight;
            this.flag = flag;
        }
    }

    public class PMD_Material
    {
        public Material material;
        public byte toon;
        public byte edge;
        public int count;
        public string filename;

        /// <summary>
        /// The name field is a fixed 20 bytes. Everything from the first zero byte or '*' (42)
        /// onwards is ignored.
        /// </summary>
        public PMD_Material(Material material, byte toon, byte edge, int count, byte[] filename)
        {
            this.material = material;
            this.toon = toon;
            this.edge = edge;
            this.count = count;

            this.filename = "";
            int start = -1;
            // start ends as the index of the last kept byte. For example, "a.bmp" followed by 0
            // gives start 4, and a leading 0 leaves it at −1 and the name empty.
            for (int i = 0; i < 20; i++)
            {
                if (filename[i] == 0 || filename[i] == 42) break;
                start++;
            }
            if (start != -1)
            {
                this.filename = System.Text.Encoding.GetEncoding("shift_jis").GetString(Cut(filename, 0, start));
                // A name that is only a sphere map (.sph or .spa) is no texture, so it is dropped.
                string ext = Path.GetExtension(this.filename).ToLowerInvariant();
                if (ext == ".sph" || ext == ".spa") this.filename = "";
            }

        }

        private byte[] Cut(byte[] data, int start, int end)
        {
            byte[] ret = new byte[end - start + 1];
            for (int i = start; i <= end; i++)
            {
                ret[i - start] = data[i];
            }
            return ret;
        }
    }

    class Program
    {
        /// <summary>
        /// Pairs by index with the rows of color_val, so both lists must keep the same order and
        /// length.
        /// </summary>
        private static string[] block_name = {
            "orange_concrete",
            "magenta_concrete",
            "light_blue_concrete",
            "yellow_concrete",
            "lime_concrete",
            "pink_concrete",
            "gray_concrete",
            "light_gray_concrete",
            "cyan_concrete",
            "purple_concrete",
            "blue_concrete",
            "brown_concrete",
            "green_concrete",
            "red_concrete",
            "black_concrete",
            "white_concrete",
            "gold_block",
            "diamond_block",
            "emerald_block",
            "blue_ice",
            "waxed_oxidized_copper",
            "redstone_block",
            "snow_block",
            "smooth_stone",
            "calcite",
            "stripped_birch_wood",
            "brown_mushroom_block",
            "orange_terracotta",
            "magenta_terracotta",
            "light_blue_terracotta",
            "yellow_terracotta",
            "lime_terracotta",
            "pink_terracotta",
            "gray_terracotta",
            "light_gray_terracotta",
            "cyan_terracotta",
            "purple_terracotta",
            "blue_terracotta",
            "brown_terracotta",
            "green_terracotta",
            "red_terracotta",
            "black_terracotta",
            "white_terracotta",
            "waxed_copper_block",
            "polished_andesite",
            "honey_block",
            "purpur_block",
            "prismarine_bricks"
        };

        /// <summary>
        /// Three 0–255 red, green and blue values per row. Best_Color divides them by 256 before
        /// comparing.
        /// </summary>
        private static byte[,] color_val = {
            {209, 90, 0},
            {159, 46, 155},
            {33, 128, 192},
            {225, 164, 20},
            {90, 159, 25},
            {200, 95, 139},
            {51, 53, 59},
            {117, 117, 111},
            {21, 112, 132},
            {94, 29, 151},
            {42, 44, 139},
            {90, 55, 30},
            {69, 86, 36},
            {134, 31, 32},
            {9, 11, 16},
            {235, 240, 248},
            {238, 202, 60},
            {151, 251, 232},
            {61, 227, 128},
            {108, 160, 246},
            {83, 166, 141},
            {138, 19, 0},
            {244, 251, 251},
            {165, 165, 170},
            {224, 229, 236},
            {202, 181, 138},
            {157, 136, 115},
            {149, 77, 35},
            {140, 83, 106},
            {104, 100, 132},
            {173, 123, 35},
            {96, 109, 51},
            {149, 71, 74},
            {54, 30, 35},
            {126, 101, 96},
            {81, 86, 89},
            {108, 64, 81},
            {68, 55, 88},
            {71, 46, 33},
            {70, 77, 41},
            {132, 55, 45},
            {35, 30, 25},
            {196, 166, 156},
            {200, 115, 88},
            {140, 140, 140},
            {255, 204, 70},
            {179, 151, 163},
            {143, 199, 195}
        };

        /// <summary>
        /// BOTTOM is the y for the model's lowest vertex. SCALE multiplies every coordinate, and
        /// level divides the sampling step, so a larger level gives denser points.
        /// </summary>
        private const int BOTTOM = -63;
        private const double SCALE = 1d;

        private const double level = 1.2d;

        /// <summary>
        /// args[0] is the model path, and the output goes into the datapack folder beside the
        /// executable.
        /// </summary>
        static void Main(string[] args)
        {
            // The number of blocks that model.max spans on each axis.
            int mcsize = 379;
            Model model = new Model(args[0]);
            string dir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

            
            DirectoryInfo di = new DirectoryInfo(Path.Combine(dir, "datapacks", "printer", "data", "printer", "functions"));
            // Clears the functions folder so only the new file is left.
            foreach (FileInfo file in di.GetFiles())
            {
                file.Delete();
            }


            StreamWriter sw = new StreamWriter(Path.Combine(di.FullName, "printer.mcfunction"), false, new System.Text.UTF8Encoding());

            int face_cnt = 0;
            Vec[] p = new Vec[3];
            UV[] uv = new UV[3];
            Material_Image material_I = null;
            bool exist_material_I = false;
            int block = 0;
            
            // face_cnt tracks where each material's run of indices begins in face_index.
            for (int j = 0; j < model.pMD_Materials.Length; j++)
            {
                if (model.pMD_Materials[j].filename != "")
                {
                    // A texture in a subfolder is named with a backslash, which is no separator outside Windows.
                    material_I = new Material_Image(Path.Combine(model.dir, model.pMD_Materials[j].filename.Replace('\\', Path.DirectorySeparatorChar)));
                    exist_material_I = true;
                }
                // Without a texture, one block colour serves the whole material.
                if (!exist_material_I)
                {
                    block = Best_Color(model.pMD_Materials[j].material.face);
                }

                for (int i = 0; i < model.pMD_Materials[j].count; i += 3)
                {
                    p[0] = model.pMD_Vecs[model.face_index[face_cnt + i]].pos;
                    uv[0] = model.pMD_Vecs[model.face_index[face_cnt + i]].uv;

                    // Points and UVs 1 and 2 become edge vectors from vertex 0, so any point is
                    // p[0] + s·p[1] + r·p[2].
                    for (int k = 1; k < 3; k++)
                    {
                        p[k] = model.pMD_Vecs[model.face_index[face_cnt + i + k]].pos - p[0];
                        uv[k] = model.pMD_Vecs[model.face_index[face_cnt + i + k]].uv - uv[0];
                    }

                    // s steps from 1 down to 0 and r from 0 up to 1 − s, so s + r ≤ 1 keeps every
                    // sample inside the triangle. The step is set by the model's y range, not by
                    // the triangle's size. For example, max 20 gives t = 20 / 379 / 1.2 ≈ 0.044,
                    // about 23 steps per edge.
                    for (float t = (float)(model.max / mcsize / level), s = 1f; s >= 0; s -= t)
                    {
                        float r = 0f;
                        do
                        {
                            // Clamping puts the last sample of each row exactly on the far edge.
                            // The do-while still writes one point when 1 − s is tiny.
                            if (r >= 1f - s) { r = 1f - s; }
                            Vec n = p[1] * s + p[2] * r + p[0];
                            // With s, r ≥ 0 and s + r ≤ 1, the UV is a blend of the three clamped
                            // vertex UVs, so it stays within their range.
                            if (exist_material_I) { block = Best_Color(material_I.Get_Color(uv[1] * s + uv[2] * r + uv[0])); }
                            // x is negated, y is shifted so the lowest vertex lands at BOTTOM, and
                            // every axis is divided by model.max so that y = max maps to mcsize
                            // above that base. For example, with min 0, n.y = max gives 379 − 63 =
                            // 316. The int casts truncate toward zero.
                            sw.WriteLine("setblock " + (int)(-n.x * SCALE / model.max * mcsize) + " " + (int)((n.y - model.min) * SCALE / model.max * mcsize + BOTTOM) + " " + (int)(n.z * SCALE / model.max * mcsize) + " minecraft:" + block_name[block]);
                            r += t;
                        } while (r < 1f - s);

                    }
                    
                }
                // Reset so the next material falls back to its diffuse colour unless it names a
                // texture.
                exist_material_I = false;
                // The next material's triangles start after this material's count of indices.
                face_cnt += model.pMD_Materials[j].count;
            }

            sw.Close();
            Console.WriteLine("end");
            // Waits for input before the console closes.
            Console.Read();
        }

        private static double Length(double x, double y, double z) { return Math.Sqrt(x * x + y * y + z * z); }
        /// <summary>
        /// Returns the table row nearest to the colour in straight RGB distance, and alpha is
        /// ignored. The strict comparison keeps the lower index on a tie.
        /// </summary>
        private static int Best_Color(ARGB color)
        {
            int Block = 0;
            double min_distance = 9999;
            for (int i = 0; i < block_name.Length; i++)
            {
                double t = Length(color.r - (double)color_val[i, 0] / 256, color.g - (double)color_val[i, 1] / 256, color.b - (double)color_val[i, 2] / 256);
                if(min_distance > t)
                {
                    min_distance = t;
                    Block = i;
                }
            }
            return Block;
        }



    }


}
