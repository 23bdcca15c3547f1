/*
 * Shows a Windows Forms debug view of watershed generation progress on its own background STA
 * thread. Open starts that thread, which builds the form, a double-buffered panel and a 500 ms
 * timer, then blocks in the message loop. Each tick, RefreshData copies completed work units for
 * the small chunks around the viewport, and for their large chunks, into a fresh snapshot, and
 * OnPaint draws that snapshot as coloured cells. Mouse drag and wheel change _viewportOffset and
 * _zoomScale, which the refresh and the paint both turn into chunk coordinates. Close hands
 * closing to the window thread and waits for it.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Watersheds.WorldGen;
using Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;

namespace Watersheds.GUI
{
    /// <summary>
    /// A debug window that displays watershed work unit generation status.
    /// Shows a pannable, zoomable chunk grid with work unit numbers and stage identifiers.
    /// 
    /// The visualization runs on its own STA thread with a Windows Forms message loop.
    /// </summary>
    public class WorkUnitVisualizationWindow : IDisposable
    {
        // Window components
        private Form _form;
        /// <summary>
        /// Created on the window thread in RunWindow; null before that and again after Dispose.
        /// </summary>
        private Panel _gridPanel;
        /// <summary>
        /// Background STA thread running RunWindow; Close joins it for at most two seconds.
        /// </summary>
        private Thread _windowThread;
        /// <summary>
        /// A Windows Forms timer, so its Tick is raised on the window thread that created it, in
        /// turn with the paint and mouse handlers.
        /// </summary>
        private System.Windows.Forms.Timer _refreshTimer;

        // State
        private volatile bool _isRunning;
        /// <summary>
        /// Set once by Dispose; after that Open does nothing.
        /// </summary>
        private volatile bool _disposed;

        // Visualization - configurable constants
        private const int CELL_SIZE = 60;
        /// <summary>
        /// GRID_WIDTH and GRID_HEIGHT are used only by CenterOnChunk to pick a middle column and
        /// row; how many cells are drawn depends on the panel size instead.
        /// </summary>
        private const int GRID_WIDTH = 20;
        private const int GRID_HEIGHT = 14;
        /// <summary>
        /// Period for both re-reading chunk storage and repainting.
        /// </summary>
        private const int REFRESH_INTERVAL_MS = 500;

        // Color brightness adjustment (pixel values are multiplied by this)
        // 0.7 = 30% darker than current colors
        private const float COLOR_BRIGHTNESS = 0.7f;

        // Viewport offset for panning (in pixels) - allows viewport to extend beyond loaded chunks
        private System.Drawing.Point _viewportOffset = new System.Drawing.Point(0, 0);

        // Mouse drag tracking
        private System.Drawing.Point _dragStartMouse;
        /// <summary>
        /// Offset at the moment the left button went down; each move adds the total mouse delta to
        /// this, not to the current offset, so the grid follows the cursor exactly however many
        /// move events arrive.
        /// </summary>
        private System.Drawing.Point _dragStartViewport;
        private bool _isDragging = false;

        // Zoom tracking
        private float _zoomScale = 1.0f;
        /// <summary>
        /// Each wheel event adds or subtracts ZOOM_STEP within MIN_ZOOM..MAX_ZOOM, so cells range
        /// from 15 to 180 pixels.
        /// </summary>
        private const float MIN_ZOOM = 0.25f;
        private const float MAX_ZOOM = 3.0f;
        private const float ZOOM_STEP = 0.15f;

        // Effective cell size with zoom applied
        private int EffectiveCellSize => (int)(CELL_SIZE * _zoomScale);

        // Thread-safe data storage
        private WorkUnitVisualizationData _cachedData;
        /// <summary>
        /// Guards the exchange of _cachedData: RefreshData builds a whole new snapshot and only the
        /// reference is swapped under this lock.
        /// </summary>
        private readonly object _dataLock = new object();
        /// <summary>
        /// Makes CenterOnChunkThreadSafe act on its first call only.
        /// </summary>
        private bool _hasAutocentered = false;

        /// <summary>
        /// Gets whether the window is currently open and running.
        /// </summary>
        public bool IsRunning => _isRunning;

        /// <summary>
        /// Opens the visualization window.
        /// </summary>
        public void Open()
        {
            // A disposed instance can never be reopened; a closed but undisposed one can, since
            // RunWindow clears _isRunning when its loop ends.
            if (_isRunning || _disposed) return;

            // A background thread, so an open window does not keep the process alive.
            _windowThread = new Thread(RunWindow)
            {
                Name = "WorkUnitVisualizationThread",
                IsBackground = true
            };
            // Windows Forms needs a single-threaded apartment, and it has to be set before Start.
            _windowThread.SetApartmentState(ApartmentState.STA);
            _windowThread.Start();
        }

        /// <summary>
        /// Body of the window thread: every control is created here so it belongs to this thread's
        /// message loop, then Application.Run blocks until the form closes.
        /// </summary>
        private void RunWindow()
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // Create form
                _form = new Form
                {
                    Text = "Watershed Work Unit Visualization",
                    ClientSize = new Size(1200, 840),
                    StartPosition = FormStartPosition.Manual,
                    Location = new Point(100, 100),
                    BackColor = Color.FromArgb(20, 20, 20),
                    FormBorderStyle = FormBorderStyle.Sizable,
                    MinimumSize = new Size(400, 300)
                };

                // Create grid panel with double buffering
                _gridPanel = new Panel
                {
                    Dock = DockStyle.Fill
                };
                // Panel exposes DoubleBuffered only as a protected property, so it is set through
                // reflection; without it each full-grid repaint flickers.
                typeof(Panel).InvokeMember("DoubleBuffered",
                    System.Reflection.BindingFlags.SetProperty | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic,
                    null, _gridPanel, new object[] { true });
                // Paint, mouse and timer handlers are all raised on this thread, one at a time by
                // the message loop.
                _gridPanel.Paint += OnPaint;
                _gridPanel.MouseDown += OnMouseDown;
                _gridPanel.MouseMove += OnMouseMove;
                _gridPanel.MouseUp += OnMouseUp;
                _gridPanel.MouseWheel += OnMouseWheel;
                _form.Controls.Add(_gridPanel);

                // Clears _isRunning as soon as the user closes the window, before Application.Run
                // returns.
                _form.FormClosed += OnFormClosed;

                // Setup refresh timer
                _refreshTimer = new System.Windows.Forms.Timer
                {
                    Interval = REFRESH_INTERVAL_MS
                };
                _refreshTimer.Tick += OnRefreshTick;
                // The first tick comes after 500 ms; until then _cachedData is null and OnPaint
                // shows Loading...
                _refreshTimer.Start();

                // Set just before the loop starts, so IsRunning is true only while the controls
                // exist.
                _isRunning = true;
                // Blocks until the form closes; the finally below then runs on this same thread.
                Application.Run(_form);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"WorkUnitVisualizationWindow error: {ex.Message}");
            }
            finally
            {
                // Runs however the loop ended, so a closed or failed window stops ticking and
                // IsRunning reads false.
                _refreshTimer?.Stop();
                _refreshTimer?.Dispose();
                _isRunning = false;
            }
        }

        /// <summary>
        /// Each tick rebuilds the snapshot first and then asks for a repaint, so painting never
        /// reads chunk storage itself.
        /// </summary>
        private void OnRefreshTick(object sender, EventArgs e)
        {
            // Refresh data and repaint
            RefreshData();
            _gridPanel?.Invalidate();
        }

        /// <summary>
        /// Reads the viewport area plus a margin into a new WorkUnitVisualizationData and publishes
        /// it under _dataLock. If the mod or its chunk storage is not available yet, it returns
        /// early and the previous snapshot, or null, stays in place.
        /// </summary>
        private void RefreshData()
        {
            var wd = WatershedsMod.Instance?.watershedGeneration;
            if (wd?.chunkStorage is null) return;

            var data = new WorkUnitVisualizationData();
            int cellSize = EffectiveCellSize;
            // Within the zoom limits cellSize is at least 15; the check only guards the divisions
            // below.
            if (cellSize <= 0) return; // Safeguard against division by zero

            // Get viewport bounds in chunk coordinates
            int viewportStartX = -_viewportOffset.X / cellSize;
            // Division truncates toward zero: an offset of -90 at 60 px gives a first chunk of 1
            // on that axis, as in OnPaint; for a positive offset OnPaint may start one chunk further
            // left, which the -2 margin below covers.
            int viewportStartZ = -_viewportOffset.Y / cellSize;

            // Add safety margin to ensure we get chunks around the entire viewport
            int chunksVisibleX = (_gridPanel?.Width ?? 1200) / cellSize + 2;
            // With a 1200 x 840 panel at 60 px these are 22 and 16, so x runs from -2 to 24 and z
            // from -2 to 18, covering the 0..22 and 0..16 cells OnPaint draws. Before the panel
            // exists the form's initial client size is used.
            int chunksVisibleZ = (_gridPanel?.Height ?? 840) / cellSize + 2;

            // Read chunks around and including the current viewport
            for (int x = -2; x <= chunksVisibleX + 2; x++)
            {
                for (int z = -2; z <= chunksVisibleZ + 2; z++)
                {
                    int smallX = viewportStartX + x;
                    int smallZ = viewportStartZ + z;

                    // Get small chunk
                    var smallChunk = wd.chunkStorage.GetSmall((smallX, smallZ));
                    // Chunks missing from storage are simply not recorded in the snapshot.
                    if (smallChunk != null)
                    {
                        data.SetSmallChunkWorkUnit(smallX, smallZ, smallChunk.CompletedWorkUnit);
                    }

                    // Get corresponding large chunk
                    int largeX = smallX >> 1;
                    // Two small chunks per large chunk along each axis, e.g. small (5, 7) maps to
                    // large (2, 3).
                    int largeZ = smallZ >> 1;
                    // Up to four small cells share one large chunk; checking the snapshot first
                    // means each large chunk is fetched from storage once per refresh.
                    if (!data.HasLargeChunk(largeX, largeZ))
                    {
                        var largeChunk = wd.chunkStorage.GetLarge((largeX, largeZ));
                        if (largeChunk != null)
                        {
                            data.SetLargeChunkWorkUnit(largeX, largeZ, largeChunk.CompletedWorkUnit);
                        }
                    }
                }
            }

            // Swapping the whole reference means OnPaint sees either the previous complete
            // snapshot or this one.
            lock (_dataLock)
            {
                _cachedData = data;
            }
        }

        /// <summary>
        /// Draws only from the last published snapshot. Cell positions come from the current offset
        /// and zoom, so panning and zooming redraw at once, while data for newly exposed cells
        /// arrives with the next tick.
        /// </summary>
        private void OnPaint(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            // Antialiasing and smoothing are off so cell edges stay on whole pixels.
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            WorkUnitVisualizationData data;
            lock (_dataLock)
            {
                // Only the reference is read under the lock; drawing then uses this snapshot
                // without holding it.
                data = _cachedData;
            }

            // Null until the first RefreshData that finds chunk storage.
            if (data == null)
            {
                // Draw "Loading..." message
                using (var font = new Font("Consolas", 12))
                using (var brush = new SolidBrush(Color.Gray))
                {
                    g.DrawString("Loading...", font, brush, 10, 10);
                }
                return;
            }

            // Calculate effective cell size with zoom
            int cellSize = EffectiveCellSize;
            if (cellSize <= 0) return; // Safeguard against division by zero

            // Calculate visible chunk range based on viewport offset
            int viewportStartX = (int)Math.Floor(-_viewportOffset.X / (double)cellSize);
            int viewportStartZ = (int)Math.Floor(-_viewportOffset.Y / (double)cellSize);
            // The first column starts at or left of the panel's edge: an offset of -90 at 60 px
            // gives -30, so chunk 1 is drawn starting at x = -30; +90 draws chunk -2 at x = -30.
            int offsetX = _viewportOffset.X + viewportStartX * cellSize;
            int offsetZ = _viewportOffset.Y + viewportStartZ * cellSize;

            // Draw enough cells to fill the panel with some overdraw
            int chunksToRenderX = (_gridPanel.Width / cellSize) + 2;
            // Two extra cells, with the inclusive loops below, leave no empty strip at the right
            // or bottom edge when the first cell is shifted.
            int chunksToRenderZ = (_gridPanel.Height / cellSize) + 2;

            // Draw grid of visible chunks
            for (int x = 0; x <= chunksToRenderX; x++)
            {
                for (int z = 0; z <= chunksToRenderZ; z++)
                {
                    int smallChunkX = viewportStartX + x;
                    int smallChunkZ = viewportStartZ + z;
                    // The value drawn may come from the large chunk rather than the small one; see
                    // GetDisplayWorkUnit.
                    int workUnit = GetDisplayWorkUnit(data, smallChunkX, smallChunkZ);
                    int px = x * cellSize + offsetX;
                    int py = z * cellSize + offsetZ;

                    DrawCell(g, px, py, smallChunkX, smallChunkZ, workUnit, cellSize);
                }
            }
        }

        /// <summary>
        /// Returns the small chunk's completed work unit. If that value lies in the inclusive range
        /// LARGE_SLOPE_SAMPLE..LARGE_FINAL_PREPARATION, it returns the containing large chunk's
        /// value instead, found by the same halving RefreshData uses.
        /// </summary>
        private int GetDisplayWorkUnit(WorkUnitVisualizationData data, int smallX, int smallZ)
        {
            int workUnit = data.GetSmallChunkWorkUnit(smallX, smallZ);

            // If it's a large chunk stage, get the large chunk's work unit
            if (workUnit >= WorkUnitDefinitions.LARGE_SLOPE_SAMPLE &&
                workUnit <= WorkUnitDefinitions.LARGE_FINAL_PREPARATION)
            {
                int largeX = smallX >> 1;
                int largeZ = smallZ >> 1;
                return data.GetLargeChunkWorkUnit(largeX, largeZ);
            }

            return workUnit;
        }

        /// <summary>
        /// Draws one cell at pixel (x, y): a fill coloured by stage and a dark border. When the
        /// cell is at least 25 px it also draws four centred text lines. Zoom reaches that limit at
        /// about 0.4, where 60 x 0.4 = 24. The font is 7 pt at zoom 1 and never below 5 pt.
        /// </summary>
        private void DrawCell(Graphics g, int x, int y, int chunkX, int chunkZ, int workUnit, int cellSize)
        {
            // Get cell color based on work unit
            Color cellColor = GetColorForWorkUnit(workUnit);

            // Draw cell background
            using (var brush = new SolidBrush(cellColor))
            {
                g.FillRectangle(brush, x, y, cellSize - 1, cellSize - 1);
            }

            // Draw cell border
            using (var pen = new Pen(Color.FromArgb(60, 60, 60)))
            {
                // Drawn after the fill so it sits on top of the fill's edge pixels.
                g.DrawRectangle(pen, x, y, cellSize - 1, cellSize - 1);
            }

            // Calculate font size based on zoom (with minimum readable size)
            float fontSize = Math.Max(5, 7 * _zoomScale);

            // Only draw text if cells are large enough to be readable
            if (cellSize < 25) return;

            // Draw text
            using (var font = new Font("Consolas", fontSize))
            using (var textBrush = new SolidBrush(Color.White))
            {
                string chunkCoord = $"{chunkX}x";
                string chunkZCoord = $"{chunkZ}z";
                // A negative work unit is shown as dashes here, dark grey in GetColorForWorkUnit
                // and --- in GetStageAbbreviation.
                string workUnitText = workUnit >= 0 ? $"W{workUnit}" : "--";
                string stageText = GetStageAbbreviation(workUnit);

                // Center text in cell
                var format = new System.Drawing.StringFormat
                {
                    Alignment = System.Drawing.StringAlignment.Center,
                    LineAlignment = System.Drawing.StringAlignment.Near
                };

                // At 60 px each of the four lines is about 13.3 px tall and the first starts 4.2
                // px down, so the last starts near 44 px.
                float lineHeight = cellSize / 4.5f;
                float yOffset = cellSize * 0.07f;

                g.DrawString(chunkCoord, font, textBrush, x + cellSize / 2, y + yOffset, format);
                g.DrawString(chunkZCoord, font, textBrush, x + cellSize / 2, y + yOffset + lineHeight, format);
                g.DrawString(workUnitText, font, textBrush, x + cellSize / 2, y + yOffset + lineHeight * 2, format);
                g.DrawString(stageText, font, textBrush, x + cellSize / 2, y + yOffset + lineHeight * 3, format);
            }
        }

        /// <summary>
        /// Gets a color for a work unit based on its stage.
        /// Colors are dynamically calculated from WorkUnitDefinitions iteration constants.
        /// </summary>
        private Color GetColorForWorkUnit(int workUnit)
        {
            // Negative values never reach ParseWorkUnit; they become 35, 35, 35 after the
            // brightness factor.
            if (workUnit < 0)
                return ApplyBrightness(50, 50, 50); // Dark gray for unassigned

            // Small-chunk stages use blues and greens, large-chunk stages reds through yellows;
            // iterated stages shade from the first colour toward the second as the iteration
            // rises, through LerpColor.
            var (stageType, iteration) = WorkUnitDefinitions.ParseWorkUnit(workUnit);

            return stageType switch
            {
                // ==================== SMALL CHUNK STAGES: Blues & Cyans ====================
                WorkUnitStageType.SmallSlopeSample => ApplyBrightness(100, 150, 255),      // Bright blue (simple)
                WorkUnitStageType.SmallDrainPressure => ApplyBrightness(80, 200, 80),      // Green
                WorkUnitStageType.SmallWaterFlow => LerpColor(80, 220, 120, 80, 240, 180, iteration, WorkUnitDefinitions.FlowIterations),
                WorkUnitStageType.SmallMainStreamPathing => LerpColor(80, 255, 200, 100, 255, 255, iteration, WorkUnitDefinitions.PathingIterations),
                WorkUnitStageType.SmallMainStreamValidation => ApplyBrightness(150, 255, 255), // Cyan (simple)
                WorkUnitStageType.SmallFinalPreparation => ApplyBrightness(220, 255, 220),    // Light green (simple)

                // ==================== LARGE CHUNK STAGES: Reds, Oranges & Yellows ====================
                WorkUnitStageType.LargeSlopeSample => ApplyBrightness(255, 80, 80),         // Bright red (simple)
                WorkUnitStageType.LargeDrainPressure => ApplyBrightness(255, 120, 80),       // Orange
                WorkUnitStageType.LargeWaterFlow => LerpColor(255, 140, 80, 255, 180, 80, iteration, WorkUnitDefinitions.FlowIterations),
                WorkUnitStageType.LargeMainStreamPathing => LerpColor(255, 200, 80, 255, 220, 120, iteration, WorkUnitDefinitions.PathingIterations),
                WorkUnitStageType.LargeMainStreamValidation => ApplyBrightness(255, 240, 150),   // Light yellow (simple)
                WorkUnitStageType.LargeFinalPreparation => ApplyBrightness(255, 255, 200),      // Pale yellow (simple)

                _ => ApplyBrightness(128, 128, 128) // Gray for unknown
            };
        }

        /// <summary>
        /// Linearly interpolates between two RGB colors based on iteration progress,
        /// then applies brightness adjustment.
        /// </summary>
        private Color LerpColor(int r1, int g1, int b1, int r2, int g2, int b2, int iteration, int maxIterations)
        {
            // With one iteration or none there is no range to spread over, and dividing by
            // maxIterations - 1 would divide by zero or a negative, so the start colour is used.
            if (maxIterations <= 1)
                return ApplyBrightness(r1, g1, b1);

            // t runs from 0 at iteration 0 to 1 at iteration maxIterations - 1. E.g. small water
            // flow with 5 iterations, at iteration 2: t = 0.5 gives 80, 230, 150, or 56, 161, 105
            // after brightness.
            float t = (float)iteration / (maxIterations - 1);

            // Channels are truncated to int, not rounded.
            int r = (int)(r1 + (r2 - r1) * t);
            int g = (int)(g1 + (g2 - g1) * t);
            int b = (int)(b1 + (b2 - b1) * t);

            return ApplyBrightness(r, g, b);
        }

        /// <summary>
        /// Applies the brightness muliplier to RGB values and returns a Color.
        /// </summary>
        private Color ApplyBrightness(int r, int g, int b)
        {
            // Every colour in this class passes through here, e.g. 255 becomes 178; the clamp
            // keeps each channel within 0..255 whatever value arrives.
            int brightR = Math.Clamp((int)(r * COLOR_BRIGHTNESS), 0, 255);
            int brightG = Math.Clamp((int)(g * COLOR_BRIGHTNESS), 0, 255);
            int brightB = Math.Clamp((int)(b * COLOR_BRIGHTNESS), 0, 255);
            return Color.FromArgb(brightR, brightG, brightB);
        }

        /// <summary>
        /// A three-letter code: S or L for small or large chunk, then the stage's initials; unknown
        /// stages show ???.
        /// </summary>
        private string GetStageAbbreviation(int workUnit)
        {
            if (workUnit < 0) return "---";

            var (stageType, _) = WorkUnitDefinitions.ParseWorkUnit(workUnit);
            return stageType switch
            {
                WorkUnitStageType.SmallSlopeSample => "SSS",
                WorkUnitStageType.LargeSlopeSample => "LSS",
                WorkUnitStageType.LargeDrainPressure => "LDP",
                WorkUnitStageType.LargeWaterFlow => "LWF",
                WorkUnitStageType.LargeMainStreamPathing => "LMP",
                WorkUnitStageType.LargeMainStreamValidation => "LMV",
                WorkUnitStageType.LargeFinalPreparation => "LFP",
                WorkUnitStageType.SmallDrainPressure => "SDP",
                WorkUnitStageType.SmallWaterFlow => "SWF",
                WorkUnitStageType.SmallMainStreamPathing => "SMP",
                WorkUnitStageType.SmallMainStreamValidation => "SMV",
                WorkUnitStageType.SmallFinalPreparation => "SFP",
                _ => "???"
            };
        }

        private void OnMouseDown(object sender, MouseEventArgs e)
        {
            // Only the left button starts a drag.
            if (e.Button == MouseButtons.Left)
            {
                _isDragging = true;
                _dragStartMouse = e.Location;
                _dragStartViewport = _viewportOffset;
            }
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (_isDragging)
            {
                int deltaX = e.X - _dragStartMouse.X;
                int deltaY = e.Y - _dragStartMouse.Y;
                // Position comes from the drag start: from an offset of (0, 0), moving the mouse
                // 90 px left gives (-90, 0).
                _viewportOffset = new System.Drawing.Point(_dragStartViewport.X + deltaX, _dragStartViewport.Y + deltaY);
                // Repaints at once from the cached snapshot; data for cells dragged into view
                // arrives with the next timer tick.
                _gridPanel.Invalidate();
            }
        }

        private void OnMouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                _isDragging = false;
            }
        }

        /// <summary>
        /// Changes the zoom by one step per wheel event, in the direction of Delta and whatever its
        /// size. It then moves the offset so the chunk point under the cursor stays under it.
        /// </summary>
        private void OnMouseWheel(object sender, MouseEventArgs e)
        {
            // Store old zoom
            float oldZoom = _zoomScale;
            // Cell size before the change, needed to find the point under the cursor in cell
            // units.
            int oldCellSize = EffectiveCellSize;

            // Update zoom level
            if (e.Delta > 0)
            {
                _zoomScale = Math.Min(MAX_ZOOM, _zoomScale + ZOOM_STEP);
            }
            else
            {
                // A Delta of zero also lands here and zooms out.
                _zoomScale = Math.Max(MIN_ZOOM, _zoomScale - ZOOM_STEP);
            }

            // Zoom centered on mouse position - adjust viewport offset to keep mouse over same world point
            if (Math.Abs(oldZoom - _zoomScale) > 0.001f)
            {
                // Runs only when the zoom actually changed, so at MIN_ZOOM or MAX_ZOOM the offset
                // is left alone.
                int newCellSize = EffectiveCellSize;

                // Calculate world point in normalized cell coordinates (floating point)
                float worldCellX = (float)(e.X - _viewportOffset.X) / oldCellSize;
                // E.g. mouse at 300, offset 0 and 60 px cells give 5 cells; at zoom 1.15 the cells
                // are 69 px and the new offset is 300 - 345 = -45.
                float worldCellZ = (float)(e.Y - _viewportOffset.Y) / oldCellSize;

                // New viewport offset to keep world point at same screen position
                _viewportOffset = new System.Drawing.Point(
                    (int)(e.X - worldCellX * newCellSize),
                    (int)(e.Y - worldCellZ * newCellSize)
                );
                _gridPanel.Invalidate();
            }
        }

        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            _isRunning = false;
        }

        /// <summary>
        /// Centers the viewport on a specific small chunk coordinate.
        /// Only performs the centering once.
        /// </summary>
        public void CenterOnChunkThreadSafe(int chunkX, int chunkZ)
        {
            // Autocenter only once when window opens
            if (!_hasAutocentered)
            {
                // Set before centring, so any later call is ignored even if the user has panned
                // since.
                _hasAutocentered = true;
                CenterOnChunk(chunkX, chunkZ);
            }
        }

        /// <summary>
        /// Centers the viewport on a specific small chunk coordinate.
        /// </summary>
        private void CenterOnChunk(int chunkX, int chunkZ)
        {
            // Uses the fixed 20 x 14 grid centre, not the panel size. With 60 px cells, chunk
            // (100, 50) gives an offset of (-5400, -2580), which puts that chunk in column 10 and
            // row 7 at (600, 420), the middle of the initial 1200 x 840 area.
            int cellSize = EffectiveCellSize;
            int centerX = GRID_WIDTH / 2;
            int centerZ = GRID_HEIGHT / 2;

            // Calculate offset to center the chunk in the grid
            int deltaX = (chunkX - centerX) * cellSize;
            int deltaZ = (chunkZ - centerZ) * cellSize;

            _viewportOffset = new System.Drawing.Point(-deltaX, -deltaZ);
        }

        /// <summary>
        /// Closes the visualization window.
        /// </summary>
        public void Close()
        {
            // The form belongs to the window thread, so Close is run there through Invoke; errors
            // from a form already shutting down are swallowed.
            if (_form != null && _form.IsHandleCreated && !_form.IsDisposed)
            {
                try
                {
                    _form.Invoke(new Action(_form.Close));
                }
                catch
                {
                    // Ignore errors during shutdown
                }
            }

            if (_windowThread != null && _windowThread.IsAlive)
            {
                // Waits at most two seconds for the loop to end, then returns either way.
                _windowThread.Join(2000);
            }
        }

        /// <summary>
        /// Disposes the window and releases resources.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;

            // Marked first, so Open refuses from now on even while the close below is still under
            // way.
            _disposed = true;
            Close();

            if (_refreshTimer != null)
            {
                _refreshTimer.Stop();
                _refreshTimer.Dispose();
                _refreshTimer = null;
            }

            // Disposal errors are ignored, as in Close, so Dispose always goes on to clear both
            // references.
            if (_form != null && !_form.IsDisposed)
            {
                try
                {
                    _form.Dispose();
                }
                catch
                {
                    // Ignore disposal errors
                }
            }

            _form = null;
            _gridPanel = null;
        }
    }
}
