/*
 * Runs a debug Windows Forms window on its own STA thread that draws large chunks as a grid of
 * coloured cells, each showing the last work unit that chunk completed. A WinForms timer on that
 * thread calls RefreshData every 500 ms, which reads chunk storage around the current view into a
 * fresh WorkUnitVisualizationData and swaps it in under _dataLock; OnPaint draws from that
 * snapshot. Drag and wheel input change _viewportOffset and _zoomScale, and both refresh and paint
 * use them to map screen cells to chunk coordinates. Open starts the thread; Close and Dispose end
 * it from another thread.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Watersheds;
using Watersheds.WorldGen;
using Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue;

namespace Watersheds.GUI
{
    /// <summary>
    /// Visualization window for large chunk generation stages.
    /// Shows a zoomable grid of 20x14 chunks with color-coded work units.
    /// </summary>
    public class LargeChunkVisualizationWindow : IDisposable
    {
        // UI constants
        private const int CELL_SIZE = 60;
        /// <summary>
        /// The default view is 20 by 14 cells of 60 px, a 1200 by 840 client area; GRID_WIDTH and
        /// GRID_HEIGHT also fix the centre cell used by CenterOnChunk.
        /// </summary>
        private const int GRID_WIDTH = 20;
        private const int GRID_HEIGHT = 14;
        private const int REFRESH_INTERVAL_MS = 500;

        // Zoom/pan state
        private Point _viewportOffset = new Point(0, 0);
        private float _zoomScale = 1.0f;
        private Point _dragStartMouse;
        private Point _dragStartViewport;
        private bool _isDragging;

        /// <summary>Actual cell size accounting for zoom.</summary>
        private int EffectiveCellSize => (int)(CELL_SIZE * _zoomScale);

        // Zoom limits
        private const float MIN_ZOOM = 0.25f;
        /// <summary>
        /// Cell size runs from 15 px at 0.25 to 180 px at 3.0, so EffectiveCellSize stays positive
        /// within these limits.
        /// </summary>
        private const float MAX_ZOOM = 3.0f;
        private const float ZOOM_STEP = 0.15f;

        // Color brightness factor (30% reduction)
        private const float COLOR_BRIGHTNESS = 0.7f;

        // Form and panel
        private Form _form;
        private Panel _gridPanel;

        // Threading
        private Thread _windowThread;
        /// <summary>
        /// Set true just before the message loop starts and cleared when the form closes or the
        /// loop exits; Open checks it so it does not start a second window.
        /// </summary>
        private volatile bool _isRunning;
        private volatile bool _disposed;
        private System.Windows.Forms.Timer _refreshTimer;

        // Cached visualization data
        private WorkUnitVisualizationData _cachedData;
        /// <summary>
        /// Guards only the swap of the _cachedData reference; each refresh builds a new object
        /// instead of editing the one being painted, so OnPaint never sees a half-filled snapshot.
        /// </summary>
        private readonly object _dataLock = new object();
        /// <summary>
        /// Makes CenterOnChunkThreadSafe act on its first call only, so later calls do not undo the
        /// user's panning.
        /// </summary>
        private bool _hasAutocentered;

        /// <summary>
        /// Gets whether the window is currently running.
        /// </summary>
        public bool IsRunning => _isRunning;

        /// <summary>
        /// Opens the visualization window.
        /// </summary>
        public void Open()
        {
            if (_isRunning || _disposed)
            {
                return;
            }

            _windowThread = new Thread(RunWindow)
            {
                Name = "WorkUnitVisualizationThread",
                IsBackground = true
            };
            // Windows Forms needs a single-threaded apartment on the thread that owns its windows,
            // and the state must be set before Start. The thread is a background thread, so an
            // open window does not keep the process alive.
            _windowThread.SetApartmentState(ApartmentState.STA);
            _windowThread.Start();
        }

        private void RunWindow()
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // The form is placed at x = 20 * 60 + 100 = 1300, y = 100. BackColor reuses
                // GRID_WIDTH's value, giving a grey of 20 in each channel, so changing the grid
                // width also changes the background.
                _form = new Form
                {
                    Text = "Watershed Work Unit Visualization - LARGE CHUNKS",
                    ClientSize = new Size(GRID_WIDTH * CELL_SIZE, GRID_HEIGHT * CELL_SIZE),
                    StartPosition = FormStartPosition.Manual,
                    Location = new Point(GRID_WIDTH * CELL_SIZE + 100, 100), // Position to the right
                    BackColor = Color.FromArgb(GRID_WIDTH, GRID_WIDTH, GRID_WIDTH),
                    FormBorderStyle = FormBorderStyle.Sizable,
                    MinimumSize = new Size(400, 300)
                };

                _gridPanel = new Panel
                {
                    Dock = DockStyle.Fill
                };
                // DoubleBuffered is protected on Control, so it is set through reflection;
                // off-screen drawing avoids flicker when the grid repaints on every tick and every
                // drag move.
                typeof(Panel).InvokeMember(
                    "DoubleBuffered",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.SetProperty,
                    null, _gridPanel, new object[] { true });

                _gridPanel.Paint += OnPaint;
                _gridPanel.MouseDown += OnMouseDown;
                _gridPanel.MouseMove += OnMouseMove;
                _gridPanel.MouseUp += OnMouseUp;
                _gridPanel.MouseWheel += OnMouseWheel;

                _form.Controls.Add(_gridPanel);

                _form.FormClosed += OnFormClosed;

                _refreshTimer = new System.Windows.Forms.Timer { Interval = REFRESH_INTERVAL_MS };
                _refreshTimer.Tick += OnRefreshTick;
                _refreshTimer.Start();

                _isRunning = true;
                // Blocks this thread until the form closes; the finally block then stops and
                // disposes the timer and clears _isRunning.
                Application.Run(_form);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"WorkUnitVisualizationWindow error: {ex.Message}");
            }
            finally
            {
                _refreshTimer?.Stop();
                _refreshTimer?.Dispose();
                _isRunning = false;
            }
        }

        private void OnRefreshTick(object sender, EventArgs e)
        {
            RefreshData();
            _gridPanel?.Invalidate();
        }

        private void RefreshData()
        {
            var watershedMod = WatershedsMod.Instance;
            var generation = watershedMod?.watershedGeneration;

            // With no generation or storage yet, the previous snapshot stays in place, or null,
            // which paints Loading.
            if (generation?.chunkStorage == null)
            {
                return;
            }

            var data = new WorkUnitVisualizationData();
            int cellSize = EffectiveCellSize;
            if (cellSize <= 0)
            {
                return; // Zoom too small to display anything
            }

            // Calculate visible region in large chunks
            int viewX = -_viewportOffset.X / cellSize;
            int viewY = -_viewportOffset.Y / cellSize;

            int panelW = _gridPanel?.Width ?? (GRID_WIDTH * CELL_SIZE);
            int panelH = _gridPanel?.Height ?? (GRID_HEIGHT * CELL_SIZE);
            int visibleCells = panelW / cellSize + 2;
            int visibleCellsY = panelH / cellSize + 2;

            // Query all visible large chunks
            for (int cellX = -2; cellX <= visibleCells + 2; cellX++)
            {
                for (int cellY = -2; cellY <= visibleCellsY + 2; cellY++)
                {
                    int regionX = viewX + cellX;
                    int regionY = viewY + cellY;

                    // Only chunks that exist are written into the snapshot.
                    var chunk = generation.chunkStorage.GetLarge((regionX, regionY));
                    if (chunk != null)
                    {
                        data.SetLargeChunkWorkUnit(regionX, regionY, chunk.CompletedWorkUnit);
                    }
                }
            }

            lock (_dataLock)
            {
                _cachedData = data;
            }
        }

        private void OnPaint(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            WorkUnitVisualizationData data;
            lock (_dataLock)
            {
                data = _cachedData;
            }

            if (data == null)
            {
                using (var font = new Font("Consolas", 12f))
                using (var brush = new SolidBrush(Color.Gray))
                {
                    g.DrawString("Loading...", font, brush, 10, 10);
                }
                return;
            }

            int cellSize = EffectiveCellSize;
            if (cellSize <= 0) return;

            // Calculate visible region
            int viewX = (int)Math.Floor(-_viewportOffset.X / (double)cellSize);
            int viewY = (int)Math.Floor(-_viewportOffset.Y / (double)cellSize);
            // The first cell starts at or left of the edge. Example: X offset -130, 60 px cells:
            // viewX 2 and offsetX -10, so chunk 2 is drawn at x = -10, partly off the left edge;
            // an offset of +130 gives viewX -3 and offsetX -50, so chunk -3 starts at x = -50.
            int offsetX = _viewportOffset.X + viewX * cellSize;
            int offsetY = _viewportOffset.Y + viewY * cellSize;

            int visibleCells = _gridPanel.Width / cellSize + 2;
            int visibleCellsY = _gridPanel.Height / cellSize + 2;

            for (int cellX = 0; cellX <= visibleCells; cellX++)
            {
                for (int cellY = 0; cellY <= visibleCellsY; cellY++)
                {
                    int regionX = viewX + cellX;
                    int regionY = viewY + cellY;

                    int workUnit = data.GetLargeChunkWorkUnit(regionX, regionY);

                    int screenX = cellX * cellSize + offsetX;
                    int screenY = cellY * cellSize + offsetY;

                    DrawCell(g, screenX, screenY, regionX, regionY, workUnit, cellSize);
                }
            }
        }

        private void DrawCell(Graphics g, int x, int y, int chunkX, int chunkZ, int workUnit, int cellSize)
        {
            var fillColor = GetColorForWorkUnit(workUnit);

            // Filled background
            using (var brush = new SolidBrush(fillColor))
            {
                // Both fill and outline use cellSize - 1. DrawRectangle covers one pixel more than
                // its width, so each bordered cell spans exactly cellSize pixels and the next cell
                // starts just after it.
                g.FillRectangle(brush, x, y, cellSize - 1, cellSize - 1);
            }

            // Border
            using (var borderPen = new Pen(Color.FromArgb(CELL_SIZE, CELL_SIZE, CELL_SIZE)))
            {
                // The border grey uses CELL_SIZE, 60, in each channel, so it changes with that
                // constant.
                g.DrawRectangle(borderPen, x, y, cellSize - 1, cellSize - 1);
            }

            // Don't draw text when zoomed out too far
            float fontSize = Math.Max(5f, 7f * _zoomScale);
            // Text needs cells of at least 25 px; stepping down from zoom 1.0 reaches about 24 px
            // at 0.4, so text disappears on the fourth wheel step out.
            if (cellSize < 25)
            {
                return; // Too small for text
            }

            // Text
            using (var font = new Font("Consolas", fontSize))
            using (var textBrush = new SolidBrush(Color.White))
            {
                string chunkXStr = $"{chunkX}x";
                string chunkZStr = $"{chunkZ}z";
                string workUnitText = workUnit >= 0 ? $"W{workUnit}" : "--";
                string stageName = GetStageAbbreviation(workUnit);

                var sf = new StringFormat
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Near
                };

                // Four lines share the cell: at 60 px, lineHeight is about 13.3 and the padding
                // 4.2, so the lines start at 4.2, 17.5, 30.9 and 44.2 px.
                float lineHeight = cellSize / 4.5f;
                float yPadding = cellSize * 0.07f;

                g.DrawString(chunkXStr, font, textBrush, x + cellSize / 2, y + yPadding, sf);
                g.DrawString(chunkZStr, font, textBrush, x + cellSize / 2, y + yPadding + lineHeight, sf);
                g.DrawString(workUnitText, font, textBrush, x + cellSize / 2, y + yPadding + lineHeight * 2, sf);
                g.DrawString(stageName, font, textBrush, x + cellSize / 2, y + yPadding + lineHeight * 3, sf);
            }
        }

        private Color GetColorForWorkUnit(int workUnit)
        {
            // A negative work unit means nothing was recorded and is drawn dark grey, 35 in each
            // channel after dimming.
            if (workUnit < 0)
            {
                return ApplyBrightness(50, 50, 50);
            }

            var (stageType, localIdx) = WorkUnitDefinitions.ParseWorkUnit(workUnit);

            Color baseColor;

            switch (stageType)
            {
                case WorkUnitStageType.LargeSlopeSample:
                    baseColor = ApplyBrightness(255, 80, 80);
                    break;

                case WorkUnitStageType.LargeDrainPressure:
                    baseColor = ApplyBrightness(255, 120, 80);
                    break;

                case WorkUnitStageType.LargeWaterFlow:
                    baseColor = LerpColor(255, 140, 80, 255, 180, 80, localIdx, WorkUnitDefinitions.FlowIterations);
                    break;

                case WorkUnitStageType.LargeMainStreamPathing:
                    baseColor = LerpColor(255, 200, 80, 255, 220, 120, localIdx, WorkUnitDefinitions.PathingIterations);
                    break;

                case WorkUnitStageType.LargeMainStreamValidation:
                    baseColor = ApplyBrightness(255, 240, 150);
                    break;

                case WorkUnitStageType.LargeFinalPreparation:
                    baseColor = ApplyBrightness(220, 255, 220);
                    break;

                // An unrecognised stage type is drawn mid grey, 89 in each channel after dimming.
                default:
                    baseColor = ApplyBrightness(128, 128, 128);
                    break;
            }

            return baseColor;
        }

        private Color LerpColor(int r1, int g1, int b1, int r2, int g2, int b2, int iteration, int maxIterations)
        {
            // Avoids dividing by zero when a stage has one iteration or none; the first colour is
            // used instead.
            if (maxIterations <= 1)
            {
                return ApplyBrightness(r1, g1, b1);
            }

            // Example: with maxIterations 5 and iteration 2, t is 0.5, so a green running from 140
            // to 180 becomes 160, then 112 after dimming.
            float t = (float)iteration / (maxIterations - 1);
            int r = (int)(r1 + (r2 - r1) * t);
            int g = (int)(g1 + (g2 - g1) * t);
            int b = (int)(b1 + (b2 - b1) * t);

            return ApplyBrightness(r, g, b);
        }

        private Color ApplyBrightness(int r, int g, int b)
        {
            // Each channel is scaled by 0.7 and truncated, so 255 becomes 178; the clamp keeps any
            // result within the 0 to 255 range Color.FromArgb accepts.
            int rAdj = Math.Clamp((int)(r * COLOR_BRIGHTNESS), 0, 255);
            int gAdj = Math.Clamp((int)(g * COLOR_BRIGHTNESS), 0, 255);
            int bAdj = Math.Clamp((int)(b * COLOR_BRIGHTNESS), 0, 255);
            return Color.FromArgb(rAdj, gAdj, bAdj);
        }

        /// <summary>
        /// Uses the same stage switch as GetColorForWorkUnit; when a stage is added, both need a
        /// new case.
        /// </summary>
        private string GetStageAbbreviation(int workUnit)
        {
            if (workUnit < 0)
            {
                return "---";
            }

            var (stageType, _) = WorkUnitDefinitions.ParseWorkUnit(workUnit);

            switch (stageType)
            {
                case WorkUnitStageType.LargeSlopeSample:
                    return "LSS";

                case WorkUnitStageType.LargeDrainPressure:
                    return "LDP";

                case WorkUnitStageType.LargeWaterFlow:
                    return "LWF";

                case WorkUnitStageType.LargeMainStreamPathing:
                    return "LMP";

                case WorkUnitStageType.LargeMainStreamValidation:
                    return "LMV";

                case WorkUnitStageType.LargeFinalPreparation:
                    return "LFP";

                default:
                    return "???";
            }
        }

        #region Input handling (drag/zoom)

        /// <summary>
        /// Stores the drag start point; OnMouseMove measures from here rather than from the
        /// previous move, so rounding errors never add up.
        /// </summary>
        private void OnMouseDown(object sender, MouseEventArgs e)
        {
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
                _viewportOffset = new Point(
                    _dragStartViewport.X + deltaX,
                    _dragStartViewport.Y + deltaY
                );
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

        private void OnMouseWheel(object sender, MouseEventArgs e)
        {
            float oldZoom = _zoomScale;
            int oldCellSize = EffectiveCellSize;

            if (e.Delta > 0)
            {
                _zoomScale = Math.Min(MAX_ZOOM, _zoomScale + ZOOM_STEP);
            }
            else
            {
                _zoomScale = Math.Max(MIN_ZOOM, _zoomScale - ZOOM_STEP);
            }

            // Zoom toward mouse position
            if (Math.Abs(oldZoom - _zoomScale) > 0.001f)
            {
                // Example: mouse at x 300, offset 0, zoom going from 1.0 to 1.15: the point lies
                // 300 / 60 = 5 cells in, the new cell is 69 px, so the offset becomes 300 - 5 * 69
                // = -45 and cell 5.0 stays under the cursor. At a zoom limit the scale does not
                // change, so this block is skipped and nothing repaints.
                int newCellSize = EffectiveCellSize;

                // World position under mouse before zoom
                float worldBeforeX = (e.X - _viewportOffset.X) / (float)oldCellSize;
                float worldBeforeY = (e.Y - _viewportOffset.Y) / (float)oldCellSize;

                // Adjust offset so the same world position stays under mouse
                _viewportOffset = new Point(
                    (int)(e.X - worldBeforeX * newCellSize),
                    (int)(e.Y - worldBeforeY * newCellSize)
                );

                _gridPanel.Invalidate();
            }
        }

        #endregion

        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            // Clears the flag as soon as the user closes the window, before Application.Run
            // returns.
            _isRunning = false;
        }

        /// <summary>Centers the view on a large chunk. Called from another thread.</summary>
        public void CenterOnChunkThreadSafe(int chunkX, int chunkZ)
        {
            // Only auto-center on the first call
            if (!_hasAutocentered)
            {
                _hasAutocentered = true;
                CenterOnChunk(chunkX, chunkZ);
            }
        }

        /// <summary>
        /// Uses cells 10 and 7 (GRID_WIDTH / 2, GRID_HEIGHT / 2) as the centre whatever the panel's
        /// actual size, at the current zoom. Example: chunk (30, 5) at 60 px gives offset (-1200,
        /// 120), which puts chunk 30 in cell 10 from the left, at x 600.
        /// </summary>
        private void CenterOnChunk(int chunkX, int chunkZ)
        {
            int cellSize = EffectiveCellSize;
            int panelCenterX = GRID_WIDTH / 2;
            int panelCenterY = GRID_HEIGHT / 2;

            _viewportOffset = new Point(
                -(chunkX - panelCenterX) * cellSize,
                -(chunkZ - panelCenterY) * cellSize
            );
        }

        /// <summary>Closes the window. Safe to call from any thread.</summary>
        public void Close()
        {
            // The form must be closed on the thread that owns it, so Close is sent there with
            // Invoke, which waits until it has run; exceptions, such as from a form already
            // shutting down, are ignored.
            if (_form != null && _form.IsHandleCreated && !_form.IsDisposed)
            {
                try
                {
                    _form.Invoke(new Action(_form.Close));
                }
                catch
                {
                    // Form might be closing already
                }
            }

            if (_windowThread != null && _windowThread.IsAlive)
            {
                // Waits at most two seconds for the message loop and its finally block to finish,
                // then returns whether or not the thread has ended.
                _windowThread.Join(2000);
            }
        }

        /// <summary>Disposes the window and all resources.</summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // Set before closing, so a second Dispose returns at once and Open will not start the
            // window again.
            _disposed = true;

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
                    // Form might be closing already
                }
            }

            _form = null;
            _gridPanel = null;
        }
    }
}
