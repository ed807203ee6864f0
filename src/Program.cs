/*
 * Turns a bitmap into a voxel solid and writes it as a Wavefront OBJ mesh. Main loads the image
 * into the shared image1 field and calls cubeMethod, which treats the image as two silhouettes:
 * voxel (x, y, z) is filled when pixels (x, y) and (z, y) both have red 0. The filled voxels are
 * covered greedily by disjoint cubes. writeCube emits each cube as eight vertices and six quad
 * faces, numbering them through the static nextVertexIndex counter. boxMethod and rayTraceMethod
 * build similar volumes from the same field but write one unit cube per surface voxel, or bare
 * vertices.
 */
using System;
using System.IO;
using System.Drawing;
using System.Collections.Generic;

namespace _3dAdd
{
    class Program
    {
        /// <summary>
        /// OBJ vertex indices start at 1. writeCube uses this as the index of the first of its
        /// eight vertices and then adds 8, so every cube written to one file must go through it in
        /// order.
        /// </summary>
        static int nextVertexIndex = 1;
        /// <summary>
        /// Set by Main before any build method runs. The build methods all read it and use its
        /// Height as the side of the volume.
        /// </summary>
        static Bitmap image1;

        static void Main(string[] args)
        {
            try
            {
                // Exactly two arguments are needed; anything else prints usage and exits without
                // touching any file.
                if (args.Length != 2)
                {
                    Console.Error.WriteLine("Usage: 3dAdd.exe [input.bmp] [output.obj]");
                    return;
                }

                string input_file = args[0];
                string output_file = args[1];
                // The second argument asks Bitmap to apply the file's embedded colour management.
                image1 = new Bitmap(input_file, true);

                cubeMethod(output_file);
            }
            catch(Exception e)
            {
                // Any failure, such as a missing file or a pixel read outside the image, ends up
                // here and is printed, not rethrown.
                Console.Error.WriteLine(e.ToString());
            }
        }

        static void rayTraceMethod(string outputFile)
        {
            int h = image1.Height;
            // The volume is cubic, with side equal to the image height. Both x and z index pixel
            // columns, so the image must be at least as wide as it is tall, or GetPixel throws.
            bool[,,] pointInSpace = new bool[h, h, h];
            for (int x = 0; x < h; x++)
            {
                for (int y = 0; y < h; y++)
                {
                    for (int z = 0; z < h; z++)
                    {
                        // First pass: every non-white pixel (x, y) fills the whole column along z.
                        if (image1.GetPixel(x, y).R == 255 && image1.GetPixel(x, y).G == 255 && image1.GetPixel(x, y).B == 255)
                        {
                            pointInSpace[x, y, z] = false;
                        }
                        else
                        {
                            pointInSpace[x, y, z] = true;
                        }
                    }
                }
            }

            // z raytracing
            Console.WriteLine("Z-Direction Raytracing...");
            for (int x = 0; x < h; x++)
            {
                for (int z = 0; z < h; z++)
                {
                    // A white pixel at (x, z) empties the whole line along y.
                    if (image1.GetPixel(x, z).R == 255 && image1.GetPixel(x, z).G == 255 && image1.GetPixel(x, z).B == 255)
                    {
                        for (int y = 0; y < h; y++)
                        {
                            pointInSpace[x, y, z] = false;
                        }
                    }
                }
            }

            // y raytracing
            Console.WriteLine("Y-Direction Raytracing...");
            for (int y = 0; y < h; y++)
            {
                for (int z = 0; z < h; z++)
                {
                    // A white pixel at (z, y) empties the whole line along x.
                    if (image1.GetPixel(z, y).R == 255 && image1.GetPixel(z, y).G == 255 && image1.GetPixel(z, y).B == 255)
                    {
                        for (int x = 0; x < h; x++)
                        {
                            pointInSpace[x, y, z] = false;
                        }
                    }
                }
            }

            Console.WriteLine("X-Direction Raytracing...");


            // Write obj file
            StreamWriter sw = new StreamWriter(outputFile);
            for (int x = 0; x < h; x++)
            {
                for (int y = 0; y < h; y++)
                {
                    for (int z = 0; z < h; z++)
                    {
                        if (pointInSpace[x, y, z])
                        {
                            // Only vertices are written, one per filled voxel, with no faces.
                            sw.WriteLine("v {0} {1} {2}", x, y, z);
                        }
                    }
                }
            }
            sw.Close();

        }

        static void boxMethod(string outputFile)
        {
            int h = image1.Height;
            bool[,,] space = new bool[h, h, h];
            StreamWriter sw = new StreamWriter(outputFile);
            for (int y = 0; y < h; y++)
            {
                for(int x = 0; x < h; x++)
                {
                    for (int z = 0; z < h; z++)
                    {
                        // A voxel is filled when pixel (x, y), seen along z, and pixel (z, y),
                        // seen along x, both have red 0.
                        space[x, y, z] = image1.GetPixel(x, y).R == 0 && image1.GetPixel(z, y).R == 0;
                    }
                }
            }
            for (int x = 0; x < h; x++)
            {
                for (int y = 0; y < h; y++)
                {
                    for (int z = 0; z < h; z++)
                    {
                        if (space[x, y, z] == true)
                        {
                            // Voxels on the volume boundary are always written, which also keeps
                            // the neighbour lookups below inside the array.
                            if (x == 0 || y == 0 || z == 0 || x == h-1 || y == h-1 || z == h - 1)
                            {
                                writeCube(sw, x, y, z, 1);
                            }
                            else
                            {
                                // An interior voxel is written only when at least one of its six
                                // face neighbours is empty, so fully enclosed voxels add no
                                // geometry.
                                if (!(space[x - 1, y, z] && space[x + 1, y, z] && space[x, y - 1, z] && space[x, y + 1, z] && space[x, y, z - 1] && space[x, y, z + 1]))
                                {
                                    writeCube(sw, x, y, z, 1);
                                }
                            }
                        }
                    }
                }
            }
            sw.Close();
        }

        /// <summary>
        /// A cube found by cubeMethod: corner at (x, y, z) and side r in voxels.
        /// </summary>
        struct box
        {
            public int x;
            public int y;
            public int z;
            public int r;
        }

        static void cubeMethod(string outputFile)
        {
            int size = image1.Height;
            bool[,,] space = new bool[size, size, size];
            StreamWriter sw = new StreamWriter(outputFile);
            List<box> boxes = new List<box>();

            // raytrace in a new 3d array
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    for (int z = 0; z < size; z++)
                    {
                        // For example, voxel (2, 5, 7) is filled only if pixels (2, 5) and (7, 5)
                        // both have red 0. Green and blue are ignored.
                        space[x, y, z] = image1.GetPixel(x, y).R == 0 && image1.GetPixel(z, y).R == 0;
                    }
                }
            }

            for (int x = 0; x < size; x++)
            {
                for (int y = 0; y < size; y++)
                {
                    for (int z = 0; z < size; z++)
                    {
                        // Trace for a lone filled voxel away from the edge: boxsize 0 passes the
                        // empty check and becomes 1. Side 1 passes and it becomes 2. Side 2 fails,
                        // so filled turns false, boxsize stays 2, and the decrement leaves 1. An
                        // empty voxel stops at boxsize 1 and ends at 0.
                        int boxsize = 0;
                        // make it as big as it can be
                        bool filled = true;
                        // Grows a cube from (x,y,z) one step at a time while every voxel inside it
                        // is filled. Growth also stops once the grown cube would not fit the volume.
                        do
                        {
                            for (int q = x; q < x + boxsize && filled != false && q < size; q++)
                            {
                                for (int w = y; w < y + boxsize && filled != false && w < size; w++)
                                {
                                    for (int e = z; e < z + boxsize && filled != false && e < size; e++)
                                    {
                                        if (!space[q, w, e])
                                        {
                                            filled = false;
                                        }

                                    }
                                }
                            }
                            if (filled != false)
                            {
                                boxsize++;
                            }
                        } while (filled == true && x + boxsize <= size && y + boxsize <= size && z + boxsize <= size);
                        // When growth stops on the bounds instead, the last side tested still fit.
                        // With size 4 and x 3, side 1 passes, boxsize becomes 2, 3 + 2 > 4 ends
                        // the loop, and the result is 1.
                        boxsize--; // the for loop goes one too far
                        box b; b.x = x; b.y = y; b.z = z; b.r = boxsize;
                        // A zero side means the start voxel was empty or already cleared.
                        if (boxsize > 0)
                        {
                            boxes.Add(b);
                        }

                        // clear the box
                        for (int q = x; q < x + boxsize; q++)
                        {
                            for (int w = y; w < y + boxsize; w++)
                            {
                                for (int e = z; e < z + boxsize; e++)
                                {
                                    // Clearing covered voxels keeps later start points from
                                    // reusing them, so cubes never overlap. Every filled voxel is
                                    // either inside an earlier cube or still set when the scan
                                    // reaches it, and then it starts a cube of side at least 1.
                                    space[q, w, e] = false;
                                }
                            }
                        }
                    }
                }
            }
            // Cubes are written after the scan, in the order found: x-major, then y, then z.
            foreach (box b in boxes)
            {
                writeCube(sw, b.x, b.y, b.z, b.r);
            }
            sw.Close();
        }
        
        static void writeCube(StreamWriter sw, int x, int y, int z, int r)
        {
            // writes a cube of side r at (x, y, z)
            sw.WriteLine("v {0} {1} {2}", x, y, z);
            // Vertices 0 to 3 (offsets from nextVertexIndex) go round the face at z. Vertices 4 to
            // 7 lie on the face at z + r, with 4 above 3, 5 above 2, 6 above 1 and 7 above 0.
            sw.WriteLine("v {0} {1} {2}", x + r, y, z);
            sw.WriteLine("v {0} {1} {2}", x + r, y + r, z);
            sw.WriteLine("v {0} {1} {2}", x, y + r, z);
            sw.WriteLine("v {0} {1} {2}", x, y + r, z + r);
            sw.WriteLine("v {0} {1} {2}", x + r, y + r, z + r);
            sw.WriteLine("v {0} {1} {2}", x + r, y, z + r);
            sw.WriteLine("v {0} {1} {2}", x, y, z + r);
            // This line is the face at z; the following lines are the faces at z + r, y, x, y + r
            // and x + r. For the first cube the indices are 1 to 8, so this line reads f 4// 3//
            // 2// 1//.
            sw.WriteLine("f {0}// {1}// {2}// {3}//", nextVertexIndex + 3, nextVertexIndex + 2, nextVertexIndex + 1, nextVertexIndex);
            sw.WriteLine("f {0}// {1}// {2}// {3}//", nextVertexIndex + 7, nextVertexIndex + 6, nextVertexIndex + 5, nextVertexIndex + 4);
            sw.WriteLine("f {0}// {1}// {2}// {3}//", nextVertexIndex, nextVertexIndex + 1, nextVertexIndex + 6, nextVertexIndex + 7);
            sw.WriteLine("f {0}// {1}// {2}// {3}//", nextVertexIndex + 3, nextVertexIndex, nextVertexIndex + 7, nextVertexIndex + 4);
            sw.WriteLine("f {0}// {1}// {2}// {3}//", nextVertexIndex + 2, nextVertexIndex + 3, nextVertexIndex + 4, nextVertexIndex + 5);
            sw.WriteLine("f {0}// {1}// {2}// {3}//", nextVertexIndex + 1, nextVertexIndex + 2, nextVertexIndex + 5, nextVertexIndex + 6);
            // Moves past this cube's vertices so the next cube's faces refer to its own.
            nextVertexIndex += 8;
        }

        /// <summary>
        /// Writes one vertex line without advancing nextVertexIndex.
        /// </summary>
        static void writeVertex(StreamWriter sw, int x, int y, int z)
        {
            sw.WriteLine("v {0} {1} {2}", x, y, z);
        }
    }
}
