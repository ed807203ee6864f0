/*
 * Each test runs the built converter as a separate Mono process on a bitmap drawn in memory and
 * reads back the OBJ file it writes. The convert helper saves the bitmap to a fresh temp file and
 * requires empty standard error. It checks that every face is a flat quad and groups the vertices
 * in eights, one group per cube. The tests check the error paths, that the cubes fill exactly the
 * voxels whose pixels are dark in both views, and that a fully black square yields one cube.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

namespace _3dAdd.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// One directory per test run, named with a new Guid and shared by every test in it.
        /// </summary>
        static readonly string dir = Path.Combine(Path.GetTempPath(), "3dAdd-tests-" + Guid.NewGuid().ToString("N"));

        // Starts the built 3dAdd.exe under Mono, as a user does, and returns its standard error.
        static string run(params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "3dAdd.exe");
            // Each argument is wrapped in quotes so that a path containing spaces stays one
            // argument.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")));
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi))
            {
                // Standard output is read and ignored; only standard error is returned.
                p.StandardOutput.ReadToEnd();
                string err = p.StandardError.ReadToEnd();
                p.WaitForExit();
                return err;
            }
        }

        static Bitmap draw(int w, int h, Func<int, int, bool> dark)
        {
            // With 24-bit RGB, black reads back with R == 0 and white with R == 255, which the
            // solid check relies on.
            Bitmap bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            for (int x = 0; x < w; x++)
            {
                for (int y = 0; y < h; y++)
                {
                    bmp.SetPixel(x, y, dark(x, y) ? Color.Black : Color.White);
                }
            }
            return bmp;
        }

        // Converts the bitmap and returns each cube's eight corners, in the order of its "v" lines,
        // after checking that every face of the file is flat.
        static List<int[][]> convert(Bitmap bmp)
        {
            Directory.CreateDirectory(dir);
            string input = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".bmp");
            string output = Path.ChangeExtension(input, ".obj");
            bmp.Save(input, ImageFormat.Bmp);
            // Empty standard error is how the helper treats a run as successful.
            Assert.Equal("", run(input, output));

            List<int[]> v = new List<int[]>();
            foreach (string line in File.ReadAllLines(output))
            {
                string[] parts = line.Split(' ');
                if (parts[0] == "v")
                {
                    v.Add(parts.Skip(1).Select(int.Parse).ToArray());
                }
                else if (parts[0] == "f")
                {
                    // Face indices are 1-based, and any trailing slashes are trimmed first, so the
                    // token "3/" resolves to v[2].
                    int[][] corners = parts.Skip(1).Select(s => v[int.Parse(s.TrimEnd('/')) - 1]).ToArray();
                    Assert.Equal(4, corners.Length);
                    // A face is flat when all four corners share one coordinate on some axis.
                    Assert.True(Enumerable.Range(0, 3).Any(a => corners.All(c => c[a] == corners[0][a])), "face not flat: " + line);
                }
            }
            Assert.Equal(0, v.Count % 8);
            // Sixteen vertices, for example, give two cubes: vertices 0 to 7 and 8 to 15.
            return Enumerable.Range(0, v.Count / 8).Select(i => v.Skip(8 * i).Take(8).ToArray()).ToList();
        }

        [Fact]
        public void ErrorPathsWriteToStandardErrorAndNoFile()
        {
            Directory.CreateDirectory(dir);
            string output = Path.Combine(dir, "none.obj");

            // A single argument produces the usage message.
            Assert.Contains("Usage: 3dAdd.exe [input.bmp] [output.obj]", run(output));
            Assert.False(File.Exists(output));

            // A missing input produces exception text but no usage message.
            string err = run(Path.Combine(dir, "missing.bmp"), output);
            Assert.Contains("Exception", err);
            Assert.DoesNotContain("Usage", err);
            Assert.False(File.Exists(output));
        }

        [Fact]
        public void CubesCoverExactlyTheSolidVoxels()
        {
            // An L of black on white, with a white margin, the image wider than it is tall; and bars
            // along the bottom and the sides, which must grow no cube past the volume's edges.
            int h = 8;
            foreach (Bitmap bmp in new[] { draw(10, h, (x, y) => x >= 1 && y >= 1 && y < 7 && (x < 3 || (y >= 5 && x < 6))), draw(h, h, (x, y) => y == h - 1 || x < 2 || x == h - 1) })
            {
                // Counts how many cubes contain each unit voxel; a cube reaching past index 7
                // throws out of range and fails the test.
                int[,,] covered = new int[h, h, h];
                foreach (int[][] cube in convert(bmp))
                {
                    int[] lo = Enumerable.Range(0, 3).Select(a => cube.Min(c => c[a])).ToArray();
                    int[] hi = Enumerable.Range(0, 3).Select(a => cube.Max(c => c[a])).ToArray();
                    // Side lengths must be positive and equal on all three axes.
                    Assert.True(hi[0] - lo[0] > 0 && hi[0] - lo[0] == hi[1] - lo[1] && hi[0] - lo[0] == hi[2] - lo[2]);
                    // Each corner takes the minimum or the maximum on each axis.
                    Assert.True(cube.All(c => Enumerable.Range(0, 3).All(a => c[a] == lo[a] || c[a] == hi[a])));
                    // Half-open ranges count unit voxels, so lo 0 and hi 2 cover voxels 0 and 1.
                    for (int x = lo[0]; x < hi[0]; x++)
                        for (int y = lo[1]; y < hi[1]; y++)
                            for (int z = lo[2]; z < hi[2]; z++)
                                covered[x, y, z]++;
                }
                for (int x = 0; x < h; x++)
                    for (int y = 0; y < h; y++)
                        for (int z = 0; z < h; z++)
                        {
                            // The image is both the front view (x, y) and the side view (z, y). In
                            // the second image, x=0, z=7, y=3 is solid because column 0 and column
                            // 7 are both black.
                            bool solid = bmp.GetPixel(x, y).R == 0 && bmp.GetPixel(z, y).R == 0;
                            // Exactly once means no gaps and no overlaps.
                            Assert.True(covered[x, y, z] == (solid ? 1 : 0), string.Format("voxel {0},{1},{2} covered {3} times", x, y, z, covered[x, y, z]));
                        }
            }
        }

        [Fact]
        public void AllBlackSquareGivesOneCubeToTheFarEdges()
        {
            List<int[][]> cubes = convert(draw(4, 4, (x, y) => true));
            Assert.Single(cubes);
            // For a 4 by 4 black square, every coordinate is 0 or 4.
            Assert.All(cubes[0], c => Assert.All(c, n => Assert.True(n == 0 || n == 4)));
            // The eight corners must all differ.
            Assert.Equal(8, cubes[0].Select(c => string.Join(",", c)).Distinct().Count());
        }
    }
}
