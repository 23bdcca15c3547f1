/*
 * Runs a Windows Forms window on its own STA thread that every half second copies, from the world
 * generator's chunk storage, the completed work unit of each region near the viewport into a fresh
 * snapshot, and paints that snapshot as coloured, labelled cells. The timer tick and the paint
 * handler both run on the window thread, and the snapshot is swapped whole under a lock.
 * Right-drag pans and the wheel zooms around the cursor by changing a pixel offset; both only
 * repaint, so new regions get data on the next tick. Open starts the thread, and Close and Dispose
 * end it from the caller's thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;
using Vintagestory.API.Common;
using Watersheds.WorldGen;

using Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;
using Watersheds.WorldGen.WatershedChunks;

namespace Watersheds.GUI;

public class MassiveChunkVisualizationWindow : IDisposable
{
	private Form? _form;
	private Panel? _gridPanel;
	private Thread? _windowThread;
	/// <summary>
	/// Volatile because callers read it from other threads while the window thread writes it.
	/// </summary>
	private volatile bool _isRunning;
	private volatile bool _disposed;
	private System.Windows.Forms.Timer? _refreshTimer;

	private const int CELL_SIZE = 60;
	/// <summary>
	/// GRID_WIDTH and GRID_HEIGHT are used only by CenterOnChunk, to place the target region in the
	/// middle of a 20 by 14 cell area.
	/// </summary>
	private const int GRID_WIDTH = 20;
	private const int GRID_HEIGHT = 14;
	private const int REFRESH_INTERVAL_MS = 500;

	private const float COLOR_BRIGHTNESS = 0.7f;

	/// <summary>
	/// Pixel position of region (0,0)'s cell relative to the panel's top-left corner; it becomes
	/// negative when the view shows positive regions.
	/// </summary>
	private Point _viewportOffset = new(0, 0);
	private Point _dragStartMouse;
	private Point _dragStartViewport;
	private bool _isDragging;

	private float _zoomScale = 1.0f;
	private const float MIN_ZOOM = 0.25f;
	private const float MAX_ZOOM = 3.0f;
	private const float ZOOM_STEP = 0.15f;

	private readonly object _dataLock = new();
	/// <summary>
	/// Each snapshot is built complete and then published by replacing this reference, so it is
	/// never changed after readers see it.
	/// </summary>
	private MassiveVisualizationData? _cachedData;
	private bool _hasAutocentered;

	/// <summary>
	/// Truncates, e.g. 60 * 1.15 gives 69 and 60 * 0.25 gives 15.
	/// </summary>
	private int EffectiveCellSize => (int)(CELL_SIZE * _zoomScale);

	public bool IsRunning => _isRunning;

	public void Open()
	{
		// Calling Open while running or after Dispose does nothing.
		if (_isRunning || _disposed) return;

		_windowThread = new Thread(RunWindow)
		{
			Name = "MassiveWorkUnitVisualizationThread",
			IsBackground = true
		};
		// Windows Forms controls require a single-threaded apartment thread.
		_windowThread.SetApartmentState(ApartmentState.STA);
		_windowThread.Start();
	}

	private void RunWindow()
	{
		try
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			_form = new Form
			{
				Text = "Watershed Work Unit Visualization - MASSIVE CHUNKS",
				ClientSize = new Size(1200, 840),
				StartPosition = FormStartPosition.Manual,
				Location = new Point(1300, 500),
				BackColor = Color.FromArgb(20, 20, 20),
				FormBorderStyle = FormBorderStyle.FixedSingle,
				MinimumSize = new Size(400, 300)
			};

			_gridPanel = new Panel
			{
				Dock = DockStyle.Fill
			};

			// DoubleBuffered is not public on Panel, so it is set by reflection to stop flicker on
			// the twice-a-second repaints.
			typeof(Panel).InvokeMember("DoubleBuffered",
				System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.SetProperty,
				null, _gridPanel, new object[] { true });

			_gridPanel.Paint += OnPaint;
			_gridPanel.MouseDown += OnMouseDown;
			_gridPanel.MouseMove += OnMouseMove;
			_gridPanel.MouseUp += OnMouseUp;
			_gridPanel.MouseWheel += OnMouseWheel;

			_form.Controls.Add(_gridPanel);
			_form.FormClosed += OnFormClosed;

			_refreshTimer = new System.Windows.Forms.Timer
			{
				Interval = REFRESH_INTERVAL_MS
			};
			_refreshTimer.Tick += OnRefreshTick;
			_refreshTimer.Start();

			// Set only once the form is built; Application.Run then blocks this thread until the
			// form closes.
			_isRunning = true;
			Application.Run(_form);
		}
		catch (Exception ex)
		{
			Console.WriteLine($"MassiveChunkVisualizationWindow error: {ex.Message}");
		}
		finally
		{
			// Runs after Application.Run returns or after a startup failure, so IsRunning reports
			// false either way.
			_refreshTimer?.Stop();
			_refreshTimer?.Dispose();
			_isRunning = false;
		}
	}

	private void OnRefreshTick(object? sender, EventArgs e)
	{
		RefreshData();
		_gridPanel?.Invalidate();
	}

	private void RefreshData()
	{
		var watershedGeneration = WatershedsMod.Instance?.watershedGeneration;
		if (watershedGeneration?.chunkStorage == null) return;

		var newData = new MassiveVisualizationData();

		var effectiveCellSize = EffectiveCellSize;
		if (effectiveCellSize <= 0) return;

		// Integer division truncates toward zero: an offset of -130 with 60 px cells gives region
		// 2.
		int worldStartChunkX = -_viewportOffset.X / effectiveCellSize;
		int worldStartChunkZ = -_viewportOffset.Y / effectiveCellSize;

		int viewWidth = _gridPanel?.Width ?? 1200;
		int viewHeight = _gridPanel?.Height ?? 840;
		// The extra 2 cells cover the partly visible cells at both edges.
		int gridCellsWide = viewWidth / effectiveCellSize + 2;
		int gridCellsHigh = viewHeight / effectiveCellSize + 2;

		// Two extra cells on every side, so cells dragged into view before the next tick already
		// have data.
		int buffer = 2;
		for (int dx = -buffer; dx <= gridCellsWide + buffer; dx++)
		{
			for (int dz = -buffer; dz <= gridCellsHigh + buffer; dz++)
			{
				int chunkX = worldStartChunkX + dx;
				int chunkZ = worldStartChunkZ + dz;
				var key = (chunkX, chunkZ);

				// Regions not in storage are left out of the snapshot and later read as -1.
				var massiveChunk = watershedGeneration.chunkStorage.GetMassive(key);
				if (massiveChunk != null)
				{
					newData.SetMassiveChunkWorkUnit(chunkX, chunkZ, massiveChunk.CompletedWorkUnit);
				}
			}
		}

		lock (_dataLock)
		{
			_cachedData = newData;
		}
	}

	private void OnPaint(object? sender, PaintEventArgs e)
	{
		if (_gridPanel == null) return;

		var g = e.Graphics;
		g.SmoothingMode = SmoothingMode.AntiAlias;
		g.InterpolationMode = InterpolationMode.HighQualityBicubic;
		g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

		MassiveVisualizationData? data;
		lock (_dataLock)
		{
			data = _cachedData;
		}

		// Null until the first tick has run with generation available, because RefreshData returns
		// before publishing otherwise.
		if (data == null)
		{
			using var font = new Font("Consolas", 12);
			using var brush = new SolidBrush(Color.Gray);
			g.DrawString("Loading...", font, brush, 10, 10);
			return;
		}

		var effectiveCellSize = EffectiveCellSize;
		if (effectiveCellSize <= 0) return;

		int worldStartChunkX = (int)Math.Floor(-_viewportOffset.X / (double)effectiveCellSize);
		int worldStartChunkZ = (int)Math.Floor(-_viewportOffset.Y / (double)effectiveCellSize);
		// The first cell starts at or left of the edge: with offset -130 and 60 px cells, region 2
		// starts at x = -10, partly off-screen; with offset +130, region -3 starts at x = -50.
		int viewX = _viewportOffset.X + worldStartChunkX * effectiveCellSize;
		int viewY = _viewportOffset.Y + worldStartChunkZ * effectiveCellSize;

		int gridCellsWide = _gridPanel.Width / effectiveCellSize + 2;
		int gridCellsHigh = _gridPanel.Height / effectiveCellSize + 2;

		for (int dx = 0; dx <= gridCellsWide; dx++)
		{
			for (int dz = 0; dz <= gridCellsHigh; dz++)
			{
				int chunkX = worldStartChunkX + dx;
				int chunkZ = worldStartChunkZ + dz;

				int workUnit = data.GetMassiveChunkWorkUnit(chunkX, chunkZ);

				int screenX = dx * effectiveCellSize + viewX;
				int screenY = dz * effectiveCellSize + viewY;

				DrawCell(g, screenX, screenY, chunkX, chunkZ, workUnit, effectiveCellSize);
			}
		}
	}

	private void DrawCell(Graphics g, int x, int y, int chunkX, int chunkZ, int workUnit, int cellSize)
	{
		Color bgColor = GetColorForWorkUnit(workUnit);

		using (var brush = new SolidBrush(bgColor))
		{
			// The border drawn next covers the fill's right and bottom edge, so adjacent cells
			// share a one-pixel grey line.
			g.FillRectangle(brush, x, y, cellSize - 1, cellSize - 1);
		}

		using (var borderPen = new Pen(Color.FromArgb(60, 60, 60)))
		{
			g.DrawRectangle(borderPen, x, y, cellSize - 1, cellSize - 1);
		}

		// Font size follows zoom with a 5 pt floor.
		float fontSize = Math.Max(5, 7 * _zoomScale);

		// Labels are skipped on small cells: four zoom-out steps from 1.0 reach 0.40, which gives
		// 24 px cells.
		if (cellSize >= 25)
		{
			using (var font = new Font("Consolas", fontSize))
			using (var textBrush = new SolidBrush(Color.White))
			{
				string chunkCoord = $"{chunkX}x";
				string chunkCoordZ = $"{chunkZ}z";
				string workUnitText = workUnit >= 0 ? $"W{workUnit}" : "--";
				string stageAbbrev = GetStageAbbreviation(workUnit);

				var sf = new StringFormat
				{
					Alignment = StringAlignment.Center,
					LineAlignment = StringAlignment.Near
				};

				// Four centred lines stacked down the cell: at 60 px the lines start 4.2, 17.5,
				// 30.9 and 44.2 px from the top.
				float lineHeight = cellSize / 4.5f;
				float paddingY = cellSize * 0.07f;

				g.DrawString(chunkCoord, font, textBrush, x + cellSize / 2, y + paddingY, sf);
				g.DrawString(chunkCoordZ, font, textBrush, x + cellSize / 2, y + paddingY + lineHeight, sf);
				g.DrawString(workUnitText, font, textBrush, x + cellSize / 2, y + paddingY + lineHeight * 2, sf);
				g.DrawString(stageAbbrev, font, textBrush, x + cellSize / 2, y + paddingY + lineHeight * 3, sf);
			}
		}
	}

	private Color GetColorForWorkUnit(int workUnit)
	{
		if (workUnit < 0)
		{
			return ApplyBrightness(50, 50, 50);
		}

		var (stage, iteration) = WorkUnitDefinitions.ParseWorkUnit(workUnit);

		// Pathing fades across its iterations; every other stage has a fixed colour, and unknown
		// stages are grey.
		return stage switch
		{
			WorkUnitStageType.MassiveSlopeSample => ApplyBrightness(80, 120, 255),
			WorkUnitStageType.MassiveMainStreamPathing => LerpColor(80, 180, 255, 120, 220, 255, iteration, WorkUnitDefinitions.PathingIterations),
			WorkUnitStageType.MassiveMainStreamValidation => ApplyBrightness(150, 230, 255),
			WorkUnitStageType.MassiveFinalPreparation => ApplyBrightness(220, 255, 220),
			_ => ApplyBrightness(128, 128, 128)
		};
	}

	private Color LerpColor(int r1, int g1, int b1, int r2, int g2, int b2, int iteration, int maxIterations)
	{
		if (maxIterations <= 1)
		{
			return ApplyBrightness(r1, g1, b1);
		}

		// t runs from 0 at the first iteration to 1 at the last; with 5 iterations, iteration 2
		// gives t = 0.5 and red 80 + 40 * 0.5 = 100.
		float t = (float)iteration / (maxIterations - 1);
		int r = (int)(r1 + (r2 - r1) * t);
		int g = (int)(g1 + (g2 - g1) * t);
		int b = (int)(b1 + (b2 - b1) * t);
		return ApplyBrightness(r, g, b);
	}

	private Color ApplyBrightness(int r, int g, int b)
	{
		// Dims every channel to 70%, e.g. (80, 120, 255) becomes (56, 84, 178).
		int newR = Math.Clamp((int)(r * COLOR_BRIGHTNESS), 0, 255);
		int newG = Math.Clamp((int)(g * COLOR_BRIGHTNESS), 0, 255);
		int newB = Math.Clamp((int)(b * COLOR_BRIGHTNESS), 0, 255);
		return Color.FromArgb(newR, newG, newB);
	}

	/// <summary>
	/// Three-letter labels follow the same stage cases as the colours.
	/// </summary>
	private string GetStageAbbreviation(int workUnit)
	{
		if (workUnit < 0) return "---";

		var (stage, _) = WorkUnitDefinitions.ParseWorkUnit(workUnit);

		return stage switch
		{
			WorkUnitStageType.MassiveSlopeSample => "MSS",
			WorkUnitStageType.MassiveMainStreamPathing => "MMP",
			WorkUnitStageType.MassiveMainStreamValidation => "MMV",
			WorkUnitStageType.MassiveFinalPreparation => "MFP",
			_ => "???"
		};
	}

	private void OnMouseDown(object? sender, MouseEventArgs e)
	{
		if (e.Button == MouseButtons.Right)
		{
			_isDragging = true;
			_dragStartMouse = e.Location;
			// Offsets during the drag are measured from these start values, so rounding does not
			// accumulate across moves.
			_dragStartViewport = _viewportOffset;
		}
	}

	private void OnMouseMove(object? sender, MouseEventArgs e)
	{
		if (_isDragging)
		{
			int deltaX = e.X - _dragStartMouse.X;
			int deltaY = e.Y - _dragStartMouse.Y;
			_viewportOffset = new Point(
				_dragStartViewport.X + deltaX,
				_dragStartViewport.Y + deltaY
			);
			// Only repaints; newly exposed regions get data at the next tick.
			_gridPanel?.Invalidate();
		}
	}

	private void OnMouseUp(object? sender, MouseEventArgs e)
	{
		if (e.Button == MouseButtons.Right)
		{
			_isDragging = false;
		}
	}

	private void OnMouseWheel(object? sender, MouseEventArgs e)
	{
		float oldZoom = _zoomScale;
		// Kept to convert the cursor position into region units at the old scale.
		int oldEffectiveCellSize = EffectiveCellSize;

		if (e.Delta > 0)
		{
			// Each wheel event moves zoom by one step, whatever the size of Delta.
			_zoomScale = Math.Min(MAX_ZOOM, _zoomScale + ZOOM_STEP);
		}
		else
		{
			_zoomScale = Math.Max(MIN_ZOOM, _zoomScale - ZOOM_STEP);
		}

		// At a zoom limit the scale does not change, so the view stays put.
		if (Math.Abs(oldZoom - _zoomScale) > 0.001f)
		{
			int newEffectiveCellSize = EffectiveCellSize;
			// Keeps the region under the cursor fixed: cursor x 300, offset 0, 60 px gives 5.0; at
			// 69 px the offset becomes 300 - 345 = -45, and region 5 again starts at x 300.
			float worldChunkX = (e.X - _viewportOffset.X) / (float)oldEffectiveCellSize;
			float worldChunkZ = (e.Y - _viewportOffset.Y) / (float)oldEffectiveCellSize;

			_viewportOffset = new Point(
				(int)(e.X - worldChunkX * newEffectiveCellSize),
				(int)(e.Y - worldChunkZ * newEffectiveCellSize)
			);

			_gridPanel?.Invalidate();
		}
	}

	private void OnFormClosed(object? sender, FormClosedEventArgs e)
	{
		_isRunning = false;
	}

	/// <summary>
	/// Only the first call moves the view; every later call returns at once.
	/// </summary>
	public void CenterOnChunkThreadSafe(int chunkX, int chunkZ)
	{
		if (_hasAutocentered) return;
		_hasAutocentered = true;

		CenterOnChunk(chunkX, chunkZ);
	}

	private void CenterOnChunk(int chunkX, int chunkZ)
	{
		var cellSize = EffectiveCellSize;
		// Shifts the view so the region sits 10 cells from the left and 7 from the top: region 30
		// at 60 px gives offset -1200, drawing it at x 600.
		int centerCells = GRID_WIDTH / 2;
		int centerCellsZ = GRID_HEIGHT / 2;
		_viewportOffset = new Point(
			-(chunkX - centerCells) * cellSize,
			-(chunkZ - centerCellsZ) * cellSize
		);
	}

	public void Close()
	{
		// The close request is sent through Invoke to the window thread, and any exception from
		// that call is ignored.
		if (_form != null && _form.IsHandleCreated && !_form.IsDisposed)
		{
			try
			{
				_form.Invoke(_form.Close);
			}
			catch
			{
			}
		}

		if (_windowThread != null && _windowThread.IsAlive)
		{
			// Waits at most two seconds for the window thread to finish.
			_windowThread.Join(2000);
		}
	}

	public void Dispose()
	{
		if (_disposed) return;
		_disposed = true;

		// Closing first lets the window thread leave Application.Run before the timer and form are
		// disposed here.
		Close();

		if (_refreshTimer != null)
		{
			_refreshTimer.Stop();
			_refreshTimer.Dispose();
			_refreshTimer = null;
		}

		if (_form != null && !_form.IsDisposed)
		{
			try
			{
				_form.Dispose();
			}
			catch
			{
			}
		}

		_form = null;
		_gridPanel = null;
	}

	/// <summary>
	/// Snapshot of work units by region; regions with no entry read as -1.
	/// </summary>
	private sealed class MassiveVisualizationData
	{
		private readonly Dictionary<(int x, int z), int> massiveChunkWorkUnits = new();

		public int GetMassiveChunkWorkUnit(int x, int z)
		{
			return massiveChunkWorkUnits.TryGetValue((x, z), out var wu) ? wu : -1;
		}

		public void SetMassiveChunkWorkUnit(int x, int z, int workUnit)
		{
			massiveChunkWorkUnits[(x, z)] = workUnit;
		}
	}
}
