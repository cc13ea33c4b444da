/*
 * Paints a brush stroke on a Unity terrain: ApplyBrush reads a rectangle of heights, and splat
 * weights when the generator will texture, resamples them to a working grid set by downscale, and
 * runs the generator's noise or erosion pass on it. It then resamples back, blurs, and blends into
 * the original either with the radial weight from Fallof or by plain copy, then writes to
 * TerrainData. Before changing anything it stores an UndoStep in the newest group of undoList. The
 * Matrix fields persist between calls and are resized or passed back as targets for each stroke.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.Linq;

namespace ErosionBrushPlugin {
	/// <summary>
	/// Erosion brush.
	/// </summary>
	[ExecuteInEditMode]
	public class ErosionBrush : MonoBehaviour {

		public Terrain terrain;
		public float brushSize = 10;
		public float brushFallof = 0.6f;
		public float brushSpacing = 0.15f;
		/// <summary>
		/// Integer divisor applied both to 512 (the snapping grid) and to the larger map resolution
		/// (the working grid); 1 keeps full resolution.
		/// </summary>
		public int downscale = 1;
		public float blur = 0.1f;
		public int seed = 12345;

		public bool paint;
		public bool wasPaint;
		public bool moveDown;

		public bool paintErosion;
		public float erosionOpacity = 0.5f;
		public int erosionChannel;

		public bool paintSediment;
		public float sedimentOpacity = 0.5f;
		public int sedimentChannel;

		public int guiApplyIterations = 1;

		public Generator generator;
		public Transform moveTfm;

		public bool gen;
		public bool undo;

		[System.NonSerialized] public Texture2D guiHydraulicIcon;
		[System.NonSerialized] public Texture2D guiWindIcon;
		[System.NonSerialized] public Texture2D guiPluginIcon;
		public Color guiBrushColor = new Color(1, 0.7f, 0.3f);
		public float guiBrushThickness = 4;
		public int guiBrushNumCorners = 32;

		public int[] guiChannels;
		public string[] guiChannelNames;

		public bool unity5positioning;
	
		public bool guiShowGlobal;
		public bool guiShowSettings;
		public bool guiShowAbout;
		
		public bool recordUndo = true;
		public bool focusOnBrush = true;
		public bool guiShowBrush = true;
		public bool guiShowGenerator = true;
		public bool guiShowTextures = true;

		public int guiMaxBrushSize = 20;

		/// <summary>
		/// Buffers kept across strokes; each previous result is handed back to Downscale or Upscale
		/// as the destination for the next one.
		/// </summary>
		private Matrix originalHeights;
		private Matrix originalSplats;
		private Matrix downscaledHeights;
		private Matrix initialDownscaledHeights;
		private Matrix downscaledSplats;
		private Matrix upscaledHeights;
		private Matrix upscaledSplats;

		/// <summary>
		/// Each inner list is one undo group holding every UndoStep recorded until the next call
		/// with newUndo set.
		/// </summary>
		public List<List<UndoStep>> undoList = new List<List<UndoStep>>();
		public bool allowUndo;


		public void ApplyBrush (float relativeOffsetX, float relativeOffsetZ, float relativeSizeX, float relativeSizeZ, bool useFallof = false, bool newUndo = false) {

			// Splats are processed only when the current generator type has its own splat option
			// enabled with opacity above 0.01.
			bool applySplats = (generator.type == Generator.GeneratorType.noise && generator.applySplat && generator.splatOpacity > 0.01f) || (generator.type == Generator.GeneratorType.erosion && generator.applySplat_bedrock && generator.splatOpacity_bedrock > 0.01f) || (generator.type == Generator.GeneratorType.erosion && generator.applySplat_sediment && generator.splatOpacity_sediment > 0.01f);

			if (terrain.terrainData.alphamapLayers == 0) {
				applySplats = false;
			}

			TerrainData data = terrain.terrainData;
			
			// Offsets and sizes snap to the nearest multiple of 1/(512/downscale), e.g. downscale
			// 2 gives factor 1/256 and an offset of 0.3 becomes 77/256, about 0.3008.
			int factorPower = 512/downscale;
			float factor = 1.0f/factorPower;

			relativeOffsetX = (int) (relativeOffsetX/factor+0.5f)*factor;
			relativeOffsetZ = (int) (relativeOffsetZ/factor+0.5f)*factor;
			relativeSizeX = (int) (relativeSizeX/factor+0.5f)*factor;
			relativeSizeZ = (int) (relativeSizeZ/factor+0.5f)*factor;

			// The centre uses the X size on both axes and is taken before clipping, so the falloff
			// stays centred on the brush even when it overhangs an edge.
			float halfSizeF = relativeSizeX/2;
			Vector2 center = new Vector2(relativeOffsetX+halfSizeF, relativeOffsetZ+halfSizeF);

			// Clip the rectangle to the 0..1 terrain range, e.g. offset -0.1 with size 0.2 becomes
			// offset 0 with size 0.1.
			if (relativeOffsetX < 0) {
				relativeSizeX += relativeOffsetX;
				relativeOffsetX = 0;
			}

			if (relativeOffsetZ < 0) {
				relativeSizeZ += relativeOffsetZ;
				relativeOffsetZ = 0;
			}

			if (relativeOffsetX+relativeSizeX > 1) {
				relativeSizeX -= relativeOffsetX+relativeSizeX-1;
			}
			
			if (relativeOffsetZ+relativeSizeZ > 1) {
				relativeSizeZ -= relativeOffsetZ+relativeSizeZ-1;
			}

			
			
			// Heights map over resolution-1 cells, while splats use the alphamap resolution
			// directly, so the two rectangles can differ in size.
			CoordRect heightsRect = new CoordRect((int) (relativeOffsetX*(data.heightmapResolution-1)), (int) (relativeOffsetZ*(data.heightmapResolution-1)), (int) (relativeSizeX*(data.heightmapResolution-1)), (int) (relativeSizeZ*(data.heightmapResolution-1)));
			CoordRect splatsRect = new CoordRect((int) (relativeOffsetX*data.alphamapResolution), (int) (relativeOffsetZ*data.alphamapResolution), (int) (relativeSizeX*data.alphamapResolution), (int) (relativeSizeZ*data.alphamapResolution));
			
			// The working grid spans the larger of the two maps divided by downscale.
			int maxMapSizeDownscaled = Mathf.Max(data.heightmapResolution-1, data.alphamapResolution) / downscale;
			CoordRect downscaledRect = new CoordRect((int) (relativeOffsetX*maxMapSizeDownscaled), (int) (relativeOffsetZ*maxMapSizeDownscaled), (int) (relativeSizeX*maxMapSizeDownscaled), (int) (relativeSizeZ*maxMapSizeDownscaled));

			// Integer ratios taken on X only, and one of each pair is always 1; e.g. 128 height
			// cells against a 256-cell working grid gives heightsScaleDown 2 and heightsScaleUp 1.
			int heightsScaleDown = downscaledRect.sizeX <= heightsRect.sizeX ? 1 : downscaledRect.sizeX / heightsRect.sizeX;
			int heightsScaleUp = downscaledRect.sizeX >= heightsRect.sizeX ? 1 : heightsRect.sizeX / downscaledRect.sizeX;
			
			int splatsScaleDown = downscaledRect.sizeX <= splatsRect.sizeX ? 1 : downscaledRect.sizeX / splatsRect.sizeX;
			int splatsScaleUp = downscaledRect.sizeX >= splatsRect.sizeX ? 1 : splatsRect.sizeX / downscaledRect.sizeX;

			// The same array receives the final heights later, and terrain height is passed both
			// here and to To2dArray so the conversion is symmetric.
			float[,] originalHeightsA = data.GetHeights(heightsRect.minX, heightsRect.minZ, heightsRect.sizeX, heightsRect.sizeZ);

			if (originalHeights == null) {
				originalHeights = new Matrix(heightsRect, 1);
			}

			originalHeights.Resize(heightsRect, 1);
			originalHeights.From2dArray(originalHeightsA, terrain.terrainData.size.y);

			float[,,] originalSplatsA = null;
			if (applySplats) {
				originalSplatsA = data.GetAlphamaps(splatsRect.minX, splatsRect.minZ, splatsRect.sizeX, splatsRect.sizeZ);
				if (originalSplats == null) {
					originalSplats = new Matrix(splatsRect, data.alphamapLayers);
				}
				originalSplats.Resize(splatsRect, data.alphamapLayers);
				originalSplats.From3dArray(originalSplatsA);
			}

			// Recorded from the arrays just read, before any change; UndoStep clones them, so the
			// later in-place writes do not alter it.
			if (recordUndo) {
				if (newUndo) {
					// Trimming happens before adding, so the list holds up to eleven groups; a
					// group must exist before a call without newUndo records into it.
					if (undoList.Count > 10) {
						undoList.RemoveAt(0);
					}
					undoList.Add(new List<UndoStep>());
				}
				undoList[undoList.Count-1].Add(new UndoStep(originalHeightsA, originalSplatsA, heightsRect.minX, heightsRect.minZ, splatsRect.minX, splatsRect.minZ));
			}
			// Bring the terrain data to the working grid: shrink when the grid is smaller, enlarge
			// when it is larger.
			if (heightsScaleDown == 1) {
				downscaledHeights = originalHeights.Downscale(heightsScaleUp, 0f, downscaledHeights);
			} else {
				downscaledHeights = originalHeights.Upscale(heightsScaleDown, downscaledHeights);
			}

			if (applySplats) {
				if (splatsScaleDown == 1) {
					downscaledSplats = originalSplats.Downscale(splatsScaleUp, 0f, downscaledSplats);
				} else {
					downscaledSplats = originalSplats.Upscale(splatsScaleDown, downscaledSplats);
				}
			} else {
				downscaledSplats = null;
			}

			
			// Any generator type other than noise runs the erosion pass.
			if (generator.type == Generator.GeneratorType.noise) {
				generator.Noise_Generate(downscaledHeights, downscaledSplats);
			} else {
				generator.Erosion_Generate_Brush(downscaledHeights, downscaledSplats);
			}

			// Return to map resolution using the opposite factor from the one applied before
			// generation.
			if (heightsScaleUp == 1) {
				upscaledHeights = downscaledHeights.Downscale(heightsScaleDown, 0f, upscaledHeights);
			} else {
				upscaledHeights = downscaledHeights.Upscale(heightsScaleUp, upscaledHeights);
			}

			if (applySplats) {
				if (splatsScaleUp == 1) {
					upscaledSplats = downscaledSplats.Downscale(splatsScaleDown, 0f, upscaledSplats);
				} else {
					upscaledSplats = downscaledSplats.Upscale(splatsScaleUp, upscaledSplats);
				}
			} else {
				upscaledSplats = null;
			}
			// Smooth the resampled result, with downscale passed so the blur can match the
			// resampling step.
			upscaledHeights.Blur(downscale, blur);
			if (applySplats) {
				upscaledSplats.Blur(downscale, blur);
			}
		
			// Each cell's weight comes from its distance to the brush centre in map cells: full
			// strength within half the width times brushFallof, fading to nothing at half the
			// width.
			if (useFallof) {
				Vector2 centerScaled = center * data.heightmapResolution;
				int minX = originalHeights.minX;
				int minZ = originalHeights.minZ;
				int maxX = originalHeights.maxX;
				int maxZ = originalHeights.maxZ;
				for (int x = minX; x < maxX; x++) {
					for (int z = minZ; z < maxZ; z++) {
						float distF = (new Vector2(x, z) - centerScaled).magnitude;
						float valF = Fallof(distF, originalHeights.sizeX/2, originalHeights.sizeX/2*brushFallof);
						originalHeights[x,z] = upscaledHeights[x,z]*valF + originalHeights[x,z]*(1-valF);
					}
				}

				if (applySplats) {
				
					Vector2 centerSplats = center * data.alphamapResolution;
					int minXSplats = originalSplats.minX;
					int minZSplats = originalSplats.minZ;
					int maxXSplats = originalSplats.maxX;
					int maxZSplats = originalSplats.maxZ;
					for (int x = minXSplats; x < maxXSplats; x++) {
						for (int z = minZSplats; z < maxZSplats; z++) {
							// Splat weights are normalised per cell before blending with the
							// originals.
							upscaledSplats.Normalize(x, z);
							float distF = (new Vector2(x, z) - centerSplats).magnitude;
							float valF = Fallof(distF, originalSplats.sizeX/2, originalSplats.sizeX/2*brushFallof);
							for (int i = 0; i < originalSplats.numLayers; i++) {
								originalSplats[x,z,i] = upscaledSplats[x,z,i]*valF + originalSplats[x,z,i]*(1-valF);
							}
						}
					}
				}
			} else {
				// Without falloff the processed result replaces the whole rectangle.
				originalHeights.Copy(upscaledHeights);

				if (applySplats) {
					originalSplats.Copy(upscaledSplats);
				}
			}
			
			// Results go back into the array read earlier and are written at the rectangle's
			// origin.
			originalHeights.To2dArray(originalHeightsA, terrain.terrainData.size.y);

			data.SetHeights(heightsRect.minX, heightsRect.minZ, originalHeightsA);
			
			if (applySplats) {
				originalSplats.To3dArray(originalSplatsA);
				data.SetAlphamaps(splatsRect.minX, splatsRect.minZ, originalSplatsA);
			}
		}

		/// <summary>
		/// Returns 1 up to min and 0 beyond max, with an S-curve in between; with min 4 and max 8,
		/// a distance of 5 gives 0.875, 6 gives 0.5 and 7 gives 0.125.
		/// </summary>
		public float Fallof (float val, float max, float min) {
			if (val > max) {
				return 0;
			}
			if (val < min) {
				return 1;
			}
			val = 1 - (val-min)/(max-min);
			
			float valF = val*val;
			float valG = 1-(1-val)*(1-val);

			if (val > 0.5f) {
				val = valG*2-1;
			} else {
				val = valF*2;
			}

			return Mathf.Clamp01(val);
		}
		
		/// <summary>
		/// Snapshot of one rectangle's heights and optional splats with their offsets; the
		/// constructor clones the arrays so later edits to the caller's copies do not reach it.
		/// </summary>
		public struct UndoStep {
			private float[,] heights;
			private int heightsOffsetX;
			private int heightsOffsetZ;
			private float[,,] splats;
			private int splatsOffsetX;
			private int splatsOffsetZ;
			public UndoStep (float[,] heights, float[,,] splats, int heightsOffsetX, int heightsOffsetZ, int splatsOffsetX, int splatsOffsetZ) {
				this.heightsOffsetX = heightsOffsetX;
				this.heightsOffsetZ = heightsOffsetZ;
				this.splatsOffsetX = splatsOffsetX;
				this.splatsOffsetZ = splatsOffsetZ;
				this.heights = heights.Clone() as float[,];
				if (splats != null) {
					this.splats = splats.Clone() as float[,,];
				} else {
					this.splats = null;
				}
			}
			/// <summary>
			/// Restores the snapshot by writing the stored arrays back at their offsets, skipping
			/// splats when none were captured.
			/// </summary>
			public void Perform (TerrainData data){
				data.SetHeights(heightsOffsetX, heightsOffsetZ, heights);
				if (splats != null) {
					data.SetAlphamaps(splatsOffsetX, splatsOffsetZ, splats);
				}
			}
		}
	}
}
