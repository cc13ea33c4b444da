/*
 * Stores a rectangular grid of floats, with one or more stacked layers, in a single flat array and
 * provides cell access plus whole-grid operations for height and splat style data. Layer k
 * occupies a contiguous block of sizeX*sizeZ values that starts at k*sizeX*sizeZ. Coordinates run
 * from minX/minZ to maxX/maxZ rather than from zero. The resampling methods build or reuse
 * matrices whose rect is the source rect scaled by the factor, and the conversion methods move
 * data to and from [z, x] and [z, x, layer] arrays. The pos field is a shared cursor: SetPos must
 * run before the current/next/prev neighbour properties are used, and the Blur methods walk rows
 * and columns in place through it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ErosionBrushPlugin
{
    /// <summary>
    /// Matrix container class.
    /// </summary>
    public class Matrix
    {
        /// <summary>
        /// Flat storage for all layers, so a cell's value in layer k sits exactly one layer length
        /// after the same cell in layer k-1.
        /// </summary>
        public float[] array;
        /// <summary>
        /// Defines the coordinate window; the minX/minZ/offset setters write straight into it, so
        /// changing offsets moves the window without touching array.
        /// </summary>
        public CoordRect rect;
        public int numLayers;

        /// <summary>
        /// Cursor into array, used by SetPos and the neighbour properties; it is instance state, so
        /// two interleaved cursor walks on the same matrix disturb each other.
        /// </summary>
        public int pos;
        public int splatPos;

        public int maxX { get { return rect.maxX; } }
        public int maxZ { get { return rect.maxZ; } }
        public int minX { get { return rect.minX; } set { rect.offsetX = value; } }
        public int minZ { get { return rect.minZ; } set { rect.offsetZ = value; } }
        public int centerX { get { return rect.centerX; } }
        public int centerZ { get { return rect.centerZ; } }
        public int sizeX { get { return rect.sizeX; } }
        public int sizeZ { get { return rect.sizeZ; } }
        public int offsetX { get { return rect.offsetX; } set { rect.offsetX = value; } }
        public int offsetZ { get { return rect.offsetZ; } set { rect.offsetZ = value; } }
        /// <summary>
        /// numLayers is the divisor here, so it must be nonzero.
        /// </summary>
        public int layerLength { get { return array.Length / numLayers; } }
        public int totalLength { get { return array.Length; } }

        /// <summary>
        /// Adds splat times one layer length to the cell index, so splat 0 reads the same element
        /// as the two-index accessor.
        /// </summary>
        public float this[int x, int z, int splat]
        {
            get { return array[rect[x, z] + splat * rect.sizeX * rect.sizeZ]; }
            set { array[rect[x, z] + splat * rect.sizeX * rect.sizeZ] = value; }
        }
        public float this[int x, int z]
        {
            get { return array[rect[x, z]]; }
            set { array[rect[x, z]] = value; }
        }
        /// <summary>
        /// Scales every layer at the cell, the target included, by 1 - val and then overwrites the
        /// target with val. With layers [0.5, 0.5] and val 0.2 on splat 0, the loop gives [0.4,
        /// 0.4] and the assignment gives [0.2, 0.4], so the sum is not held fixed.
        /// </summary>
        public void SetSplatNormalized(int x, int z, int splat, float val)
        {
            float invVal = 1f - val;
            int p = rect[x, z];
            int sizedRect = rect.sizeX * rect.sizeZ;
            for (int i = 0; i < numLayers; i++)
            {
                array[p + i * sizedRect] *= invVal;
            }
            array[p + splat * sizedRect] = val;
        }
        /// <summary>
        /// Uses the same scaling as SetSplatNormalized, but adds val to the already scaled target,
        /// so a cell whose layers summed to 1 still sums to 1. For example, [0.5, 0.5] with val 0.2
        /// on splat 0 becomes [0.4, 0.4] and then [0.6, 0.4].
        /// </summary>
        public void AddSplatNormalized(int x, int z, int splat, float val)
        {
            float invVal = 1f - val;
            int p = rect[x, z];
            int sizedRect = rect.sizeX * rect.sizeZ;
            for (int i = 0; i < numLayers; i++)
            {
                array[p + i * sizedRect] *= invVal;
            }
            array[p + splat * sizedRect] += val;
        }
        /// <summary>
        /// Divides each layer at the cell by the sum across layers so they total 1; if every layer
        /// is zero, the sum is zero and each value becomes NaN.
        /// </summary>
        public void Normalize(int x, int z)
        {
            int p = rect[x, z];
            float sum = 0;
            for (int i = 0; i < numLayers; i++)
            {
                sum += array[p + i * rect.sizeX * rect.sizeZ];
            }
            for (int i = 0; i < numLayers; i++)
            {
                array[p + i * rect.sizeX * rect.sizeZ] /= sum;
            }
        }

        /// <summary>
        /// Truncates the vector's x and z toward zero, ignores y and reads the two-index (first
        /// layer) value.
        /// </summary>
        public float this[Vector3 pos]
        {
            get { return array[rect[(int)pos.x, (int)pos.z]]; }
            set { array[rect[(int)pos.x, (int)pos.z]] = value; }
        }

        /// <summary>
        /// The rect starts at offset 0,0, and the array is zero-filled with room for every layer.
        /// </summary>
        public Matrix(int sizeX, int sizeZ, int numLayers)
        {
            rect = new CoordRect(0, 0, sizeX, sizeZ);
            this.numLayers = numLayers;
            array = new float[numLayers * sizeX * sizeZ];
        }
        public Matrix(CoordRect rect, int numLayers)
        {
            this.rect = rect;
            this.numLayers = numLayers;
            array = new float[numLayers * rect.sizeX * rect.sizeZ];
        }
        /// <summary>
        /// Takes the reference's rect and layer count but allocates a fresh zeroed array; values
        /// are not carried over, and Copy is the method that does that.
        /// </summary>
        public Matrix(Matrix reference)
        {
            this.rect = reference.rect;
            this.numLayers = reference.numLayers;
            this.array = new float[reference.array.Length];
        }

        /// <summary>
        /// Resize runs first so that array has the reference's length before the element-by-element
        /// copy of all layers.
        /// </summary>
        public void Copy(Matrix reference)
        {
            Resize(reference.rect, reference.numLayers);
            for (int i = 0; i < array.Length; i++)
            {
                array[i] = reference.array[i];
            }
        }

        /// <summary>
        /// Smooth upscale: each source value goes onto a sparse lattice in result, and the gaps
        /// along lattice rows are filled by smoothstep interpolation. The gaps along z between
        /// those rows are filled next, and finally the strips before the first and after the last
        /// lattice line are copied from the nearest filled line. A passed result is resized to rect
        /// * factor and reused.
        /// </summary>
        public Matrix Upscale(int factor = 2, Matrix result = null)
        {
            if (result == null) result = new Matrix(this.rect * factor, numLayers);
            result.Resize(this.rect * factor, numLayers);
            // Lattice offset inside each factor-wide block: factor 2 gives 0 and factor 4 gives 1,
            // so source cell x1 lands at x1 * factor + margin.
            int margin = factor / 2 - 1;
            // With factor 1 the target rect matches the source, so values are copied cell by cell.
            if (factor == 1)
            {
                for (int k = 0; k < numLayers; k++)
                {
                    for (int x = result.minX; x < result.maxX; x++)
                    {
                        for (int z = result.minZ; z < result.maxZ; z++)
                        {
                            result[x, z, k] = this[x, z, k];
                        }
                    }
                }
                return result;
            }
            for (int k = 0; k < numLayers; k++)
            {
                for (int x1 = this.minX; x1 < this.maxX; x1++)
                {
                    for (int z1 = this.minZ; z1 < this.maxZ; z1++)
                    {
                        result[x1 * factor + margin, z1 * factor + margin, k] = this[x1, z1, k];
                    }
                }
                float min = 0f;
                float max = 0f;
                // Visits only lattice rows. x must increase because min and max are loaded when x
                // hits a lattice point (diff 0) and are reused for the following cells until the
                // next one.
                for (int z = result.minZ + margin; z < result.maxZ; z += factor)
                {
                    for (int x = result.minX; x < result.maxX; x++)
                    {
                        // Finds the lattice column at or before x. With factor 4, margin 1 and x
                        // 3, the result is (2 / 4) * 4 + 1 = 1, with diff 2 and ratio 0.5.
                        int cell = ((x - margin) / factor) * factor + margin;
                        int diff = x - cell;
                        if (diff == 0)
                        {
                            min = result[cell, z, k];
                            max = result[cell + factor, z, k];
                            continue;
                        }
                        float ratioX = (1f * diff) / factor;
                        // The smoothstep 3t^2 - 2t^3 keeps the slope flat at lattice points; t 0.5
                        // stays 0.5 and t 0.25 becomes 0.15625.
                        ratioX = (3 * ratioX * ratioX) - (2 * ratioX * ratioX * ratioX);
                        result[x, z, k] = (min * (1 - ratioX)) + (max * ratioX);
                    }
                }
                // The lattice rows are now filled for every x, so this pass interpolates between
                // them along z; it stops at the last lattice row and leaves the final strip to the
                // edge copy below.
                for (int x = result.minX; x < result.maxX; x++)
                {
                    for (int z = result.minZ + margin; z < result.maxZ - factor + margin; z++)
                    {
                        int cell = ((z - margin) / factor) * factor + margin;
                        int diff = z - cell;
                        if (diff == 0)
                        {
                            min = result[x, cell, k];
                            max = result[x, cell + factor, k];
                            continue;
                        }
                        float ratioZ = (1f * diff) / factor;
                        ratioZ = (3 * ratioZ * ratioZ) - (2 * ratioZ * ratioZ * ratioZ);
                        result[x, z, k] = (min * (1 - ratioZ)) + (max * ratioZ);
                    }
                }
                // Cells before the first lattice row and from the last lattice row onward are
                // flattened to that row's value; with margin 0 the leading loop runs no times.
                for (int x = result.minX; x < result.maxX; x++)
                {
                    float val = result[x, result.minZ + margin, k];
                    for (int z = result.minZ; z < result.minZ + margin; z++)
                    {
                        result[x, z, k] = val;
                    }
                    val = result[x, result.maxZ - factor + margin, k];
                    for (int z = result.maxZ - factor + margin; z < result.maxZ; z++)
                    {
                        result[x, z, k] = val;
                    }
                }
                // Flattens the edges along x the same way, running after the z pass so corner
                // cells take values that are already filled.
                for (int z = result.minZ; z < result.maxZ; z++)
                {
                    float val = result[result.minX + margin, z, k];
                    for (int x = result.minX; x < result.minX + margin; x++)
                    {
                        result[x, z, k] = val;
                    }
                    val = result[result.maxX - factor + margin, z, k];
                    for (int x = result.maxX - factor + margin; x < result.maxX; x++)
                    {
                        result[x, z, k] = val;
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Each result cell blends the mean of its factor-by-factor source block with one sample
        /// from that block, weighted by smoothness: 1 gives the plain mean and 0 gives the single
        /// sample. A passed result is resized to rect / factor and reused.
        /// </summary>
        public Matrix Downscale(int factor = 2, float smoothness = 1f, Matrix result = null)
        {
            if (result == null) result = new Matrix(this.rect / factor, numLayers);
            result.Resize(this.rect / factor, numLayers);
            int margin = factor / 2 - 1;
            if (factor == 1)
            {
                for (int k = 0; k < numLayers; k++)
                {
                    for (int x = result.minX; x < result.maxX; x++)
                    {
                        for (int z = result.minZ; z < result.maxZ; z++)
                        {
                            result[x, z, k] = this[x, z, k];
                        }
                    }
                }
                return result;
            }
            for (int k = 0; k < numLayers; k++)
            {
                for (int x = result.minX; x < result.maxX; x++)
                {
                    for (int z = result.minZ; z < result.maxZ; z++)
                    {
                        // Maps the result cell back to the start of its source block, measured
                        // from each rect's minimum corner.
                        int startX = (x - result.minX) * factor + minX;
                        int startZ = (z - result.minZ) * factor + minZ;
                        float val = 0f;
                        for (int inX = startX; inX < startX + factor; inX++)
                        {
                            for (int inZ = startZ; inZ < startZ + factor; inZ++)
                            {
                                val += this[inX, inZ, k];
                            }
                        }
                        // Factor 2 has margin 0, so the sample is the block's first cell. Values
                        // 1, 2, 3, 4 give mean 2.5 and sample 1, so smoothness 0.5 yields 2.5 *
                        // 0.5 + 1 * 0.5 = 1.75.
                        result[x, z, k] = (val / (factor * factor)) * smoothness + this[startX + margin, startZ + margin, k] * (1 - smoothness);
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Always allocates a new matrix, multiplies size and offsets by factor, and copies each
        /// source cell into the factor-by-factor block starting at x * factor, z * factor.
        /// </summary>
        public Matrix UpscaleNN(int factor = 2)
        {
            Matrix result = new Matrix(this.sizeX * factor, this.sizeZ * factor, this.numLayers);
            result.offsetX = this.offsetX * factor;
            result.offsetZ = this.offsetZ * factor;
            for (int k = 0; k < numLayers; k++)
            {
                for (int x = this.minX; x < this.maxX; x++)
                {
                    for (int z = this.minZ; z < this.maxZ; z++)
                    {
                        float val = this[x, z, k];
                        int startX = x * factor;
                        int startZ = z * factor;
                        for (int inX = startX; inX < startX + factor; inX++)
                        {
                            for (int inZ = startZ; inZ < startZ + factor; inZ++)
                            {
                                result[inX, inZ, k] = val;
                            }
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Size and offsets are divided with integer truncation, so a 5-wide matrix at factor 2
        /// gives 2 columns; each result cell takes one source value.
        /// </summary>
        public Matrix DownscaleNN(int factor = 2)
        {
            Matrix result = new Matrix(this.sizeX / factor, this.sizeZ / factor, this.numLayers);
            result.offsetX = this.offsetX / factor;
            result.offsetZ = this.offsetZ / factor;
            // Unlike Downscale, margin here is factor / 2, so factor 2 picks source cell (2x + 1,
            // 2z + 1).
            int margin = factor / 2;
            for (int k = 0; k < numLayers; k++)
            {
                for (int x = result.minX; x < result.maxX; x++)
                {
                    for (int z = result.minZ; z < result.maxZ; z++)
                    {
                        int inX = x * factor + margin;
                        int inZ = z * factor + margin;
                        result[x, z, k] = this[inX, inZ, k];

                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Shifts the two-index layer in place by one cell toward larger z and then toward larger
        /// x. Each line keeps and duplicates its first value and drops its last, so a column [a, b,
        /// c] becomes [a, a, b].
        /// </summary>
        public void Move()
        {
            for (int x = this.minX; x < this.maxX; x++)
            {
                float prev = this[x, this.minZ];
                for (int z = this.minZ; z < this.maxZ; z++)
                {
                    float cur = this[x, z];
                    this[x, z] = prev;
                    prev = cur;
                }
            }
            for (int z = this.minZ; z < this.maxZ; z++)
            {
                float prev = this[this.minX, z];
                for (int x = this.minX; x < this.maxX; x++)
                {
                    float cur = this[x, z];
                    this[x, z] = prev;
                    prev = cur;
                }
            }
        }

        /// <summary>
        /// Writes into a zero-based array indexed [z, x], subtracting the offsets and dividing by
        /// height; array2d must cover sizeZ by sizeX.
        /// </summary>
        public void To2dArray(float[,] array2d, float height)
        {
            for (int x = this.minX; x < this.maxX; x++)
            {
                for (int z = this.minZ; z < this.maxZ; z++)
                {
                    array2d[z - offsetZ, x - offsetX] = this[x, z] / height;
                }
            }
        }
        /// <summary>
        /// The loop bounds come from array3d's first two dimensions and the layer count from
        /// numLayers. So array3d may be smaller than the matrix in x and z, but it needs at least
        /// numLayers entries in its third dimension.
        /// </summary>
        public void To3dArray(float[,,] array3d)
        {
            for (int k = 0; k < numLayers; k++)
            {
                for (int x = 0; x < array3d.GetLength(1); x++)
                {
                    for (int z = 0; z < array3d.GetLength(0); z++)
                    {
                        array3d[z, x, k] = this[x + rect.minX, z + rect.minZ, k];
                    }
                }
            }
        }
        /// <summary>
        /// Reverses To2dArray: it reads [z, x] entries and multiplies them by height, taking its
        /// loop bounds from the matrix size.
        /// </summary>
        public void From2dArray(float[,] array2d, float height)
        {
            for (int x = 0; x < rect.sizeX; x++)
            {
                for (int z = 0; z < rect.sizeZ; z++)
                {
                    this[x + rect.minX, z + rect.minZ] = array2d[z, x] * height;
                }
            }
        }
        /// <summary>
        /// Reads every layer from a [z, x, layer] array, with bounds following array3d as in
        /// To3dArray.
        /// </summary>
        public void From3dArray(float[,,] array3d)
        {
            for (int k = 0; k < numLayers; k++)
            {
                for (int x = 0; x < array3d.GetLength(1); x++)
                {
                    for (int z = 0; z < array3d.GetLength(0); z++)
                    {
                        this[x + rect.minX, z + rect.minZ, k] = array3d[z, x, k];
                    }
                }
            }
        }

        /// <summary>
        /// Builds greyscale colours from the first layer only, in array order; a passed array of
        /// the right length is filled and returned instead of allocating a new one.
        /// </summary>
        public Color[] ToColors(Color[] colors = null)
        {
            if (colors == null || colors.Length != layerLength) colors = new Color[layerLength];
            for (int i = 0; i < colors.Length; i++)
            {
                colors[i] = new Color(array[i], array[i], array[i], 1);
            }
            return colors;
        }

        /// <summary>
        /// Fills every layer, not only the first.
        /// </summary>
        public void Reset(float val)
        {
            for (int i = 0; i < array.Length; i++)
            {
                array[i] = val;
            }
        }

        /// <summary>
        /// Offsets are copied first through the setters, so the comparison sees newRect's offsets.
        /// If the rect or layer count still differs, the array is replaced by a zeroed one and
        /// earlier values are lost; otherwise the values stay.
        /// </summary>
        public void Resize(CoordRect newRect, int numLayers)
        {
            this.offsetX = newRect.offsetX;
            this.offsetZ = newRect.offsetZ;
            if (this.rect != newRect || this.numLayers != numLayers)
            {
                this.rect = newRect;
                this.numLayers = numLayers;
                this.array = new float[numLayers * rect.sizeX * rect.sizeZ];
            }
        }

        /// <summary>
        /// Sets the cursor to the flat index of (x, z); with offset (10, 20), sizeX 8 and
        /// SetPos(12, 23), pos is 3 * 8 + 2 = 26. The three-argument overload adds s layer lengths.
        /// </summary>
        public void SetPos(int x, int z)
        {
            pos = (z - offsetZ) * sizeX + x - offsetX;
        }
        public void SetPos(int x, int z, int s)
        {
            pos = (z - offsetZ) * sizeX + x - offsetX + s * rect.sizeX * rect.sizeZ;
        }
        public float current { get { return array[pos]; } set { array[pos] = value; } }
        /// <summary>
        /// The neighbour properties index relative to pos with no bounds or row checks: X
        /// neighbours are ±1 and Z neighbours are ±sizeX. Callers must therefore keep pos one cell
        /// away from any edge they read across.
        /// </summary>
        public float nextX { get { return array[pos + 1]; } set { array[pos + 1] = value; } }
        public float prevX { get { return array[pos - 1]; } set { array[pos - 1] = value; } }
        public float nextZ { get { return array[pos + sizeX]; } set { array[pos + sizeX] = value; } }
        public float prevZ { get { return array[pos - sizeX]; } set { array[pos - sizeX] = value; } }
        public float nextXnextZ { get { return array[pos + sizeX + 1]; } set { array[pos + sizeX + 1] = value; } }
        public float prevXnextZ { get { return array[pos + sizeX - 1]; } set { array[pos + sizeX - 1] = value; } }
        public float nextXprevZ { get { return array[pos - sizeX + 1]; } set { array[pos - sizeX + 1] = value; } }
        public float prevXprevZ { get { return array[pos - sizeX - 1]; } set { array[pos - sizeX - 1] = value; } }

        /// <summary>
        /// Clamps area to the matrix shrunk by margin and returns the cell whose two-index value is
        /// nearest level, as (x, value, z); the first cell found wins ties. When the clamped area
        /// is empty, the result is (0, 200000000, 0).
        /// </summary>
        public Vector3 PointByHeight(float level, CoordRect area, int margin = 0, bool circular = false)
        {
            int areaMinX = Mathf.Max(area.minX, this.minX + margin);
            int areaMaxX = Mathf.Min(area.maxX, maxX - margin);
            int areaMinZ = Mathf.Max(area.minZ, this.minZ + margin);
            int areaMaxZ = Mathf.Min(area.maxZ, maxZ - margin);
            float min = 200000000f;
            int minX = 0;
            int minZ = 0;
            for (int x = areaMinX; x < areaMaxX; x++)
            {
                for (int z = areaMinZ; z < areaMaxZ; z++)
                {
                    float dif = Mathf.Abs(this[x, z] - level);
                    if (dif < min)
                    {
                        min = dif;
                        minX = x;
                        minZ = z;
                    }
                }
            }
            if (min < 200000000f)
            {
                return new Vector3(minX, this[minX, minZ], minZ);
            }
            return new Vector3(0, min, 0);
        }
        /// <summary>
        /// Scans one column x = coord (or, with zAxis, one row z = coord) inside the margin and
        /// returns the cell nearest level as (x, value, z). If the scan covers no cells, the height
        /// is 200000000.
        /// </summary>
        public Vector3 PointByHeightInLine(float level, int coord, bool zAxis = false, int margin = 0)
        {
            float min = 200000000f;
            int otherCoord = 0;
            if (!zAxis)
            {
                for (int z = this.minZ + margin; z < this.maxZ - margin; z++)
                {
                    float dif = Mathf.Abs(this[coord, z] - level);
                    if (dif < min)
                    {
                        min = dif;
                        otherCoord = z;
                    }
                }
                return new Vector3(coord, min < 200000000f ? this[coord, otherCoord] : min, otherCoord);
            }
            else
            {
                for (int x = this.minX + margin; x < this.maxX - margin; x++)
                {
                    float dif = Mathf.Abs(this[x, coord] - level);
                    if (dif < min)
                    {
                        min = dif;
                        otherCoord = x;
                    }
                }
                return new Vector3(otherCoord, min < 200000000f ? this[otherCoord, coord] : min, coord);
            }
        }
        /// <summary>
        /// Samples points along start→end at steps shorter than radius and searches around each one
        /// with PointByHeight, keeping the overall best. Length 10 and radius 4 give divides 3 and
        /// step 10/3, and then 4 samples including both ends.
        /// </summary>
        public Vector3 PointByHeightInOval(float level, Vector3 start, Vector3 end, int radius, int margin = 0)
        {
            int divides = (int)((end - start).magnitude / radius) + 1;
            Vector3 step = (end - start) / divides;
            divides += 1;
            float min = 200000000f;
            Vector3 minPoint = new Vector3(0, 200000000f, 0);
            for (int i = 0; i < divides; i++)
            {
                CoordRect circle = new CoordRect((int)(start.x + step.x * i), (int)(start.z + step.z * i), radius);
                Vector3 p = PointByHeight(level, circle, margin, true);
                if (p.y > 200000000f)
                {
                    continue;
                }
                float dif = Mathf.Abs(p.y - level);
                if (dif < min)
                {
                    min = dif;
                    minPoint = p;
                }
            }
            return minPoint;
        }
        /// <summary>
        /// Selects points greedily: each of num rounds scans the margin-shrunk matrix, skips cells
        /// closer than distBetween to points already chosen, and takes the cell nearest level. A
        /// round adds a point only when some cell qualified, so fewer than num points may come
        /// back.
        /// </summary>
        public Vector3[] PointsByHeight(float level, int num, float distBetween, int margin = 0)
        {
            List<Vector3> result = new List<Vector3>();
            int areaMinX = minX + margin;
            int areaMaxX = maxX - margin;
            int areaMinZ = minZ + margin;
            int areaMaxZ = maxZ - margin;
            for (int n = 0; n < num; n++)
            {
                float min = 200000000f;
                Vector3 minPoint = new Vector3(0, 200000000f, 0);
                for (int x = areaMinX; x < areaMaxX; x++)
                {
                    for (int z = areaMinZ; z < areaMaxZ; z++)
                    {
                        bool exclude = false;
                        for (int i = 0; i < n; i++)
                        {
                            // Compares squared distances, which avoids a square root.
                            if ((x - result[i].x) * (x - result[i].x) + (z - result[i].z) * (z - result[i].z) < distBetween * distBetween)
                            {
                                exclude = true;
                                break;
                            }
                        }
                        if (exclude)
                        {
                            continue;
                        }
                        float h = this[x, z];
                        float dif = Mathf.Abs(h - level);
                        if (dif < min)
                        {
                            min = dif;
                            minPoint = new Vector3(x, h, z);
                        }
                    }
                }
                if (min < 20000000f)
                {
                    result.Add(minPoint);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Runs spreadFn over each column forward and backward, then over each row forward and
        /// backward, carrying a running value that restarts from boundaryValue at every pass. With
        /// Max(prev - 1, cur), a column [0, 5, 0, 3] becomes [0, 5, 4, 3] after the forward pass
        /// and [4, 5, 4, 3] after the backward pass.
        /// </summary>
        public void Spread(Func<float, float, float> spreadFn, float boundaryValue = 0)
        {
            for (int x = this.minX; x < this.maxX; x++)
            {
                float val = boundaryValue;
                for (int z = this.minZ; z < this.maxZ; z++)
                {
                    val = spreadFn(val, this[x, z]);
                    this[x, z] = val;
                }
                val = boundaryValue;
                for (int z = this.maxZ - 1; z >= this.minZ; z--)
                {
                    val = spreadFn(val, this[x, z]);
                    this[x, z] = val;
                }
            }
            for (int z = this.minZ; z < this.maxZ; z++)
            {
                float val = boundaryValue;
                for (int x = this.minX; x < this.maxX; x++)
                {
                    val = spreadFn(val, this[x, z]);
                    this[x, z] = val;
                }
                val = boundaryValue;
                for (int x = this.maxX - 1; x >= this.minX; x--)
                {
                    val = spreadFn(val, this[x, z]);
                    this[x, z] = val;
                }
            }
        }

        public void Blur()
        {
            // Uses a plain three-cell average.
            Blur((prevVal, curVal, nextVal) => (prevVal + curVal + nextVal) / 3f);
        }
        /// <summary>
        /// Blurs the two-index layer in place, first along z and then along x: each interior cell
        /// becomes val / 2 times each neighbour plus 1 - val times itself. Cells at odd steps from
        /// the start are updated before even ones, so the second half reads already blurred
        /// neighbours. With val 0.5, neighbours 2 and 6 around 4 give 0.5 + 2 + 1.5 = 4.
        /// </summary>
        public void Blur(float val)
        {
            // Holds two rows of flat indices, so pos advances two cells along z per step.
            int fastWay = (sizeX * 2);
            // These locals shadow the maxZ/maxX properties. The z pass never writes rows minZ and
            // maxZ - 1, and the x pass never writes columns minX and maxX - 1, since each of those
            // cells lacks one neighbour.
            int maxZ = this.maxZ - 2;
            int maxZP = this.maxZ - 1;
            int maxX = this.maxX - 2;
            int maxXP = this.maxX - 1;
            float multZ = val / 2f;
            float myMult = 1f - val;
            for (int x = this.minX; x < this.maxX; x++)
            {
                SetPos(x, this.minZ + 1);
                for (int z = this.minZ + 1; z < maxZP; z += 2)
                {
                    current = prevZ * multZ + current * myMult + nextZ * multZ;
                    pos += fastWay;
                }
                SetPos(x, this.minZ + 2);
                for (int z = this.minZ + 2; z < maxZ; z += 2)
                {
                    current = prevZ * multZ + current * myMult + nextZ * multZ;
                    pos += fastWay;
                }
            }
            for (int z = this.minZ; z < this.maxZ; z++)
            {
                SetPos(this.minX + 1, z);
                for (int x = this.minX + 1; x < maxXP; x += 2)
                {
                    current = prevX * multZ + current * myMult + nextX * multZ;
                    pos += 2;
                }
                SetPos(this.minX + 2, z);
                for (int x = this.minX + 2; x < maxX; x += 2)
                {
                    current = prevX * multZ + current * myMult + nextX * multZ;
                    pos += 2;
                }
            }
        }
        /// <summary>
        /// Repeats Blur(val) iterations times; zero or a negative count does nothing.
        /// </summary>
        public void Blur(int iterations, float val)
        {
            for (int i = 0; i < iterations; i++)
            {
                Blur(val);
            }
        }
        /// <summary>
        /// Uses the same traversal as Blur(float), with each new value computed by blurFn(previous,
        /// current, next).
        /// </summary>
        public void Blur(Func<float, float, float, float> blurFn)
        {
            int fastWay = (sizeX * 2);
            int maxZ = this.maxZ - 2;
            int maxZP = this.maxZ - 1;
            int maxX = this.maxX - 2;
            int maxXP = this.maxX - 1;
            for (int x = this.minX; x < this.maxX; x++)
            {
                SetPos(x, this.minZ + 1);
                for (int z = this.minZ + 1; z < maxZP; z += 2)
                {
                    current = blurFn(prevZ, current, nextZ);
                    pos += fastWay;
                }
                SetPos(x, this.minZ + 2);
                for (int z = this.minZ + 2; z < maxZ; z += 2)
                {
                    current = blurFn(prevZ, current, nextZ);
                    pos += fastWay;
                }
            }
            for (int z = this.minZ; z < this.maxZ; z++)
            {
                SetPos(this.minX + 1, z);
                for (int x = this.minX + 1; x < maxXP; x += 2)
                {
                    current = blurFn(prevX, current, nextX);
                    pos += 2;
                }
                SetPos(this.minX + 2, z);
                for (int x = this.minX + 2; x < maxX; x += 2)
                {
                    current = blurFn(prevX, current, nextX);
                    pos += 2;
                }
            }
        }

        /// <summary>
        /// Rejection sampling: tries up to maxNum * 50 random candidates and keeps each one only
        /// when it is at least minDist from every kept point. Each candidate is placed margin + 1
        /// in from the minimum corner and scaled over the size less 2 * margin + 2. Height is read
        /// at the truncated coordinates, while the stored x and z stay fractional.
        /// </summary>
        public Vector3[] Scatter(int maxNum, float minDist, int margin = 0)
        {
            Vector3[] result = new Vector3[maxNum];
            int counter = 0;
            for (int tries = 0; tries < maxNum * 50; tries++)
            {
                float xPos = offsetX + margin + 1 + Noise.FastRandom() * (this.sizeX - margin * 2 - 2);
                float zPos = offsetZ + margin + 1 + Noise.FastRandom() * (this.sizeZ - margin * 2 - 2);
                bool exclude = false;
                for (int i = 0; i < counter; i++)
                {
                    if (Mathf.Pow(xPos - result[i].x, 2) + Mathf.Pow(zPos - result[i].z, 2) < minDist * minDist)
                    {
                        exclude = true;
                        break;
                    }
                }
                if (exclude)
                {
                    continue;
                }
                result[counter] = new Vector3(xPos, this[(int)xPos, (int)zPos], zPos);
                counter++;
                if (counter == maxNum)
                {
                    break;
                }
            }
            // When fewer than maxNum points were kept, they are returned in a trimmed array;
            // maxNum 0 yields an empty one.
            if (counter != maxNum)
            {
                Vector3[] cut = new Vector3[counter];
                for (int i = 0; i < cut.Length; i++)
                {
                    cut[i] = result[i];
                }
                result = cut;
            }
            return result;
        }
    }
}
