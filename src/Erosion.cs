/*
 * One pass of water and wind erosion over a row-major height array (index z * sizeX + x, heights
 * in world units). Rain runs downhill from the highest cell to the lowest, cuts where it runs down
 * a slope and carries the cut material on until the slope flattens, where a share of it settles
 * and is recorded in the sediment array. Wind then wears down cells standing above their
 * neighbours.
 */
using System;

namespace ErosionBrushPlugin
{
	public static class Erosion
	{
		private static readonly int[] stepX = {1,-1,0,0};
		private static readonly int[] stepZ = {0,0,1,-1};

		public static void ErosionIteration (float[] heights, float[] sediments, int sizeX, int sizeZ, float durability, float erosionAmount, float sedimentAmount, int fluidityIterations, float windAmount)
		{
			int length = sizeX*sizeZ;

			// Directions follow the heights at the start of the pass; walking the cells from the
			// highest down, each hands water and load only to cells that are still to come.
			float[] start = (float[])heights.Clone();
			int[] order = new int[length];
			for(int i=0; i<length; i++) order[i]=i;
			Array.Sort((float[])start.Clone(), order);

			float[] flow = new float[length];
			for(int i=0; i<length; i++) flow[i]=1;
			for(int n=length-1; n>=0; n--)
			{
				HandDown(start, flow, order[n], flow[order[n]], sizeX, sizeZ);
			}

			for(int iteration=0; iteration<fluidityIterations; iteration++)
			{
				float[] spread = new float[length];
				for(int i=0; i<length; i++)
				{
					float sum = flow[i];
					int count = 1;
					for(int k=0; k<4; k++)
					{
						int neighbour = Neighbour(i, k, sizeX, sizeZ);
						if(neighbour<0) continue;
						sum += flow[neighbour];
						count++;
					}
					spread[i] = sum/count;
				}
				flow = spread;
			}

			float maxFlow = 0;
			for(int i=0; i<length; i++) maxFlow = Math.Max(maxFlow, flow[i]);

			float[] load = new float[length];
			for(int n=length-1; n>=0; n--)
			{
				int i = order[n];
				float slope = HandDown(start, null, i, 0, sizeX, sizeZ);
				// The largest stream of the area carries erosionAmount down a unit of drop, others
				// in proportion to their flow, so a pass works alike on a small area and a large one.
				float capacity = erosionAmount*slope*flow[i]/maxFlow;

				if(load[i]<capacity)
				{
					float cut = Math.Min((capacity-load[i])*(1-durability), slope/2);
					heights[i] -= cut;
					load[i] += cut;
				}
				else
				{
					// Where the slope flattens the excess drops; a pit fills at most to the rim,
					// and what it can't hold is lost.
					float excess = load[i]-capacity;
					if(slope==0)
					{
						for(int k=0; k<4; k++) excess = Math.Min(excess, -Drop(start, i, k, sizeX, sizeZ));
					}
					float settled = excess*sedimentAmount;
					heights[i] += settled;
					sediments[i] += settled;
					load[i] = capacity;
				}

				HandDown(start, load, i, load[i], sizeX, sizeZ);
			}

			// The sum of the drops to the neighbours is four times the height above their mean.
			float[] eroded = (float[])heights.Clone();
			for(int i=0; i<length; i++)
			{
				float above = 0;
				for(int k=0; k<4; k++) above += Drop(eroded, i, k, sizeX, sizeZ)/4;
				if(above>0) heights[i] -= above*windAmount;
			}
		}

		// Adds amount to the lower neighbours of cell i in target, shared by the drop to each, and
		// returns the largest drop (0 where no neighbour is lower). A null target only measures.
		// The share of a drop past the edge leaves the arrays.
		private static float HandDown (float[] start, float[] target, int i, float amount, int sizeX, int sizeZ)
		{
			float total = 0;
			float largest = 0;
			for(int k=0; k<4; k++)
			{
				float drop = Drop(start, i, k, sizeX, sizeZ);
				if(drop<=0) continue;
				total += drop;
				largest = Math.Max(largest, drop);
			}
			for(int k=0; target!=null && total>0 && k<4; k++)
			{
				int neighbour = Neighbour(i, k, sizeX, sizeZ);
				float drop = Drop(start, i, k, sizeX, sizeZ);
				if(neighbour>=0 && drop>0) target[neighbour] += amount*drop/total;
			}
			return largest;
		}

		// The drop from cell i to its neighbour along direction k. Past the edge the slope is taken
		// to go on as it comes in from the opposite side, so nothing outside the arrays is read.
		private static float Drop (float[] heights, int i, int k, int sizeX, int sizeZ)
		{
			int neighbour = Neighbour(i, k, sizeX, sizeZ);
			if(neighbour>=0) return heights[i]-heights[neighbour];
			int opposite = Neighbour(i, k^1, sizeX, sizeZ);
			return opposite>=0 ? heights[opposite]-heights[i] : 0;
		}

		// The index of the neighbour one step along direction k, or -1 outside the arrays.
		private static int Neighbour (int i, int k, int sizeX, int sizeZ)
		{
			int x = i%sizeX+stepX[k];
			int z = i/sizeX+stepZ[k];
			return x<0 || x>=sizeX || z<0 || z>=sizeZ ? -1 : z*sizeX+x;
		}
	}
}
