/*
 * Applies one terrain step to a height Matrix and a splat Matrix, picked by type: raise by a
 * constant, add fractal noise, remap heights through a curve, erode, or paint a splat layer by
 * height and incline. The static Generate runs a list of generators in order over the same
 * matrices, so each step sees the previous one's output. The brush variant runs a single erosion
 * pass and keeps its sediment and starting-height buffers between calls, reallocating them only
 * when the matrix layer length changes.
 */
using UnityEngine;

namespace ErosionBrushPlugin
{
	[System.Serializable]
	public class Generator
	{
		public string name ="";

		public bool selected=false;
		
		public enum GeneratorType  {level,heightmap,noise,curve,erosion,forest,grass,texture,roads,river};
		/// <summary>
		/// Chooses which routine the instance Generate runs; types without a case in its switch
		/// change nothing.
		/// </summary>
		public GeneratorType type = GeneratorType.level;


		public bool applyHeight = true;	
		public float heightOpacity=1;
		public int seed ;


		public bool applySplat = false;
		public int splat = 0;
		public float splatOpacity=1;


		public Texture2D texture;
		public Texture2D bump;
		public AnimationCurve curve;





		private Texture2D heightmap;


		public float level_amount =250f;

		public float noise_amount= 10;
		public float noise_size=200;
		public float noise_detail=0.55f;
		public float noise_uplift=0.6f;
		public float noise_ruffle=1;

			

		public int erosion_iterations=3;
		public float erosion_durability=0.9f;
		public int erosion_fluidityIterations=3;
		public float erosion_amount=1;
		public float sediment_amount=0.5f;
		public float wind_amount=0.75f;
		public float erosion_smooth=0.1f;
	
		



		public bool applySplat_bedrock=false;
		public int splat_bedrock=0;
		public float splatOpacity_bedrock=1;

		public bool applySplat_sediment=false;
		public int splat_sediment=0;
		public float splatOpacity_sediment=1;

		/// <summary>
		/// Reused across brush calls and resized to heights.layerLength when that differs.
		/// </summary>
		private float[] sediments;
		private float[] initialHeights;



		public AnimationCurve texture_height = new AnimationCurve();
		public AnimationCurve texture_incline = new AnimationCurve();
		
	

		public void Generate (Matrix heights,Matrix splats)
		{
			switch(type)
			{
			case GeneratorType.level:
				Level_Generate(heights,splats);
				break;
			case GeneratorType.noise:
				Noise_Generate(heights,splats);
				break;
			case GeneratorType.erosion:
				Erosion_Generate(heights,splats);
				break;
			case GeneratorType.curve:
				Curve_Generate(heights);
				break;
			case GeneratorType.texture:
				Texture_Generate(heights,splats);
				break;
			}
		}

		public static void Generate (Generator[] generators,Matrix heights,Matrix splats)
		{
			foreach(Generator generator in generators)
			{				
				// Generators with neither flag set are skipped entirely.
				if(generator.applyHeight || generator.applySplat)
				{				
					generator.Generate(heights,splats);				
				}
			}
		}



		public void Level_Generate (Matrix heights,Matrix splats)
		{						
			// Loops walk absolute coordinates from the matrix offset across its size.
			for(int x=heights.offsetX; x<heights.offsetX+heights.sizeX; x++)
			{
				for(int z=heights.offsetZ; z<heights.offsetZ+heights.sizeZ; z++)
				{
					if(applyHeight)
					{
						// Example: level_amount 250 with heightOpacity 0.5 adds 125 to every cell.
						heights[x,z]+=level_amount*heightOpacity;
					}					
					if(applySplat)
					{
						splats[x,z,splat]=splats[x,z,splat]+splatOpacity;
					}
				}
			}
		}

		public void Curve_Generate (Matrix heights)
		{						
			for(int x=heights.offsetX; x<heights.offsetX+heights.sizeX; x++)
			{
				for(int z=heights.offsetZ; z<heights.offsetZ+heights.sizeZ; z++)
				{
					float value = heights[x,z];
					value = curve.Evaluate(value);
					heights[x,z]=value;
				}
			}
		}

		public void Heightmap_Generate (Matrix heights)
		{
			if(texture==null)
			{
				return;
			}

			Color[] cols = texture.GetPixels();			
			for(int x=0; x<texture.width; x++)
			{
				for(int z=0; z<texture.height; z++)
				{
					// Only pixels whose coordinates fall inside the matrix rect add their red
					// channel.
					if(heights.rect.CheckInRange(x,z))
					{
						Color col = cols[z*texture.width+x] ;
						heights[x,z] = heights[x,z]+col.r;	
					}
				}
			}
		}

		public void Noise_Generate (Matrix heights,Matrix splats)
		{
			for(int x=heights.offsetX; x<heights.offsetX+heights.sizeX; x++)
			{
				for(int z=heights.offsetZ; z<heights.offsetZ+heights.sizeZ; z++)
				{
					float value = Noise.Fractal(x,z,noise_size,noise_detail);					
					// The noise is shifted down by 1 - noise_uplift before scaling. With value
					// 0.5, uplift 0.6, amount 10 and opacity 1, the height gains (0.5 - 0.4) * 10
					// = 1.
					heights[x,z]=heights[x,z]+(value-(1f-noise_uplift))*noise_amount*heightOpacity;

					if(splats!=null && applySplat)
					{
						splats.AddSplatNormalized(x,z,splat,value*splatOpacity);
					}
				}
			}
		}

		public void Erosion_Generate (Matrix heights,Matrix splats)
		{	
			// A fresh buffer per call, so sediment accumulates over all iterations of this call
			// only.
			float[] sediments = new float[ heights.layerLength ];


			for(int i = 0; i < erosion_iterations; i ++)
			{

				// Heights are eroded in place, so each iteration works on the previous one's
				// result.
				Erosion.ErosionIteration(
					heights.array,
					sediments,
					heights.sizeX,
					heights.sizeZ,
					erosion_durability,
					erosion_amount,
					sediment_amount,
					erosion_fluidityIterations,
					wind_amount
					);



			}

		

			for(int x=heights.offsetX; x<heights.offsetX+heights.sizeX; x++)
			{
				for(int z=heights.offsetZ; z<heights.offsetZ+heights.sizeZ; z++)
				{
					// Converts absolute coordinates to a row-major index. With offset (10,20),
					// sizeX 64 and cell (12,21), id = 1 * 64 + 2 = 66.
					int id = (z-heights.offsetZ)*heights.sizeX+(x-heights.offsetX);

					// Sediment at or below 0.01 paints nothing.
					if(applySplat && sediments[id]>0.01f)
					{				
						splats.AddSplatNormalized(x,z,splat,  sediments[id]*splatOpacity);
					}
				}
			}

		}


		public void Erosion_Generate_Brush (Matrix heights,Matrix splats)
		{
			if(sediments==null || sediments.Length != heights.layerLength)
			{
				sediments = new float[ heights.layerLength ];
			}

			if(initialHeights==null || initialHeights.Length != heights.layerLength)
			{
				initialHeights = new float[ heights.layerLength ];
			}

			// Sediment is zeroed before every pass, so the painting below reflects this pass
			// alone.
			for(int i=0; i<initialHeights.Length; i++)
			{
				initialHeights[i]=heights.array[i];
				sediments[i] = 0;
			}

			Erosion.ErosionIteration(
				heights.array,
				sediments,
				heights.sizeX,
				heights.sizeZ,
				erosion_durability,
				erosion_amount,
				sediment_amount,
				erosion_fluidityIterations,
				wind_amount
				);





			if(splats!=null && applySplat_bedrock)
			{
				// Stops one cell short of the far edges so nextX, nextZ and nextXnextZ stay inside
				// the matrix.
				for(int x=heights.offsetX; x<heights.offsetX+heights.sizeX-1; x++)
				{
					for(int z=heights.offsetZ; z<heights.offsetZ+heights.sizeZ-1; z++)
					{					
						heights.SetPos(x,z);
					

						float alpha = heights.current;
						 
						// The largest absolute height step to the +X, +Z and diagonal neighbours,
						// so steeper cells receive more bedrock texture.
						float val = Mathf.Max(Mathf.Abs(heights.nextX-alpha),Mathf.Abs(heights.nextZ-alpha),Mathf.Abs(heights.nextXnextZ-alpha));

						
						splats.AddSplatNormalized(x,z,splat_bedrock,  val*splatOpacity_bedrock);
						
					}
				}
			}

			if(splats!=null && applySplat_sediment)
			{
				for(int x=heights.offsetX; x<heights.offsetX+heights.sizeX; x++)
				{
					for(int z=heights.offsetZ; z<heights.offsetZ+heights.sizeZ; z++)
					{
						int id = (z-heights.offsetZ)*heights.sizeX+(x-heights.offsetX);
						
						if(sediments[id]>0.01f)
						{				
							// Sediment weight is scaled tenfold before painting.
							splats.AddSplatNormalized(x,z,splat_sediment,  sediments[id]*splatOpacity_sediment*10f);
						}
					}
				}
			}
					


		}



		public void Texture_Generate (Matrix heights,Matrix splats)
		{
			if(!applySplat)
			{
				return;
			}
			
			// Starts one cell in and stops two short of the far edges so the prev and next
			// neighbours stay inside; those border cells are left unpainted.
			for(int x=heights.offsetX+1; x<heights.offsetX+heights.sizeX-2; x++)
			{
				for(int z=heights.offsetZ+1; z<heights.offsetZ+heights.sizeZ-2; z++)
				{					
					heights.SetPos(x,z);

					float alpha = heights.current;


					float maxIncline = Mathf.Max(Mathf.Max(Mathf.Abs(heights.prevX-alpha),Mathf.Abs(heights.nextX-alpha)),Mathf.Max( Mathf.Abs(heights.prevZ-alpha),Mathf.Abs(heights.nextZ-alpha)));



					// Turns the largest neighbour difference into an angle in degrees; a
					// difference of 1 gives 45.
					maxIncline=Mathf.Atan(maxIncline)*Mathf.Rad2Deg;

					// Height curve at the raw height times incline curve at that angle, e.g. 0.8 *
					// 0.5 * opacity 1 = 0.4.
					float val = texture_height.Evaluate( alpha) * texture_incline.Evaluate(maxIncline)  * splatOpacity;

					// Added directly to the layer without the normalization AddSplatNormalized
					// applies elsewhere.
					splats[x,z,splat]=splats[x,z,splat]+val;	
				}
			}



		}



	}
}
