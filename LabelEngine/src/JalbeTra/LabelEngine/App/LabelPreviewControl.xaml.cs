/*
 * A WPF design surface that draws a label template at 96 device-independent units per inch and
 * lets the user select, move, resize, delete and drop elements onto it. SetData stores the
 * template, sample row and renderers, and Rebuild then recreates one Border per text element and
 * per QR element that renders, with each Border's Tag holding its model. The mouse and thumb
 * handlers share the drag fields below, and they write positions and sizes back into the models in
 * inches, clamped to the label and optionally snapped to a grid. Edits are reported through
 * TemplateChanged and SelectedElementChanged. Methods that need a template do nothing until
 * SetData has run.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using JalbeTra.LabelEngine.Core;
using JalbeTra.LabelEngine.App.Rendering;
using System.Linq;
using System.Windows.Controls.Primitives;
namespace JalbeTra.LabelEngine.App
{
    public partial class LabelPreviewControl : UserControl
    {
        /// <summary>
        /// The template being edited. Rebuild reads its Text and QrCodes lists, and drops, deletes,
        /// drags and resizes change them.
        /// </summary>
        private Templates? _template;
        /// <summary>
        /// Sample data row used to render field values. Drops of CSV and data field chips add a
        /// sample value to its Fields when the key is missing.
        /// </summary>
        private LabelRow? _row;
        private IQrCodeRenderer? _qr;
        private QrPayloadBuilder? _gs1;
        private LabelVisualRenderer? _visualRenderer;
        /// <summary>
        /// Every inch value is multiplied by this to get canvas units, and canvas positions are
        /// divided by it to get inches back. For example, a 0.35 in tall text element is 33.6 units
        /// high.
        /// </summary>
        private const double DipsPerInch = 96.0; // WPF units are 1/96 inch
        /// <summary>
        /// The selected Border and its Tag model are kept in step by Select and ClearSelection. The
        /// model outlives Rebuild, which recreates every Border, so ReselectCurrentModel can find
        /// the new Border by reference.
        /// </summary>
        private Border? _selected;
        /// <summary>
        /// Pointer and element positions in canvas units, captured at mouse down. MouseMove
        /// computes the new position as the start position plus the total pointer offset rather
        /// than adding up small steps.
        /// </summary>
        private Point _dragStartMouse;
        private Point _dragStartElementPos;
        private object? _selectedModel;
        /// <summary>
        /// Set on mouse down, and cleared on mouse up or when a resize thumb drag starts.
        /// </summary>
        private bool _isDragging;
        /// <summary>
        /// Non-null while a resize thumb is being dragged. MouseMove ignores moves in that state so
        /// a resize does not also move the element.
        /// </summary>
        private Thumb? _activeResizeThumb;
        public event Action? TemplateChanged;
        public event Action<object?>? SelectedElementChanged;
        /// <summary>
        /// Looks up a QR definition by id. Only a Code 128 result gives an element its own height;
        /// when this is unset or returns null, every QR element is treated as square.
        /// </summary>
        public Func<string, QrDefinition?>? ResolveQrDefinition { get; set; }
        /// <summary>
        /// When set, SnapToIncrement rounds inch values to multiples of GridSpacingIn.
        /// GridSpacingIn also sets the tile size of the drawn grid.
        /// </summary>
        public bool SnapToGrid { get; set; }
        public double GridSpacingIn { get; set; } = 0.1;
        public LabelPreviewControl()
        {
            InitializeComponent();
            // RebuildIfPossible skips the resize-triggered rebuild until SetData has supplied
            // data.
            SizeChanged += (_, _) => RebuildIfPossible();
            // PreviewKeyDown tunnels, so the control sees Delete before any focused child element
            // does.
            PreviewKeyDown += LabelPreviewControl_PreviewKeyDown;
        }
        public Templates? CurrentTemplate => _template;

        private void LabelPreviewControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Delete) return;

            // The key is marked handled only when something was deleted, so Delete with no
            // selection still reaches other handlers.
            if (!DeleteSelectedElement()) return;

            e.Handled = true;
        }

        /// <summary>
        /// The model is removed by reference from the list that matches its type. A model of any
        /// other type is not removed, but the selection is still cleared and the canvas rebuilt.
        /// </summary>
        public bool DeleteSelectedElement() // Delete selected label element and refresh the template. Returns false if nothing is selected.
        {
            if (_selectedModel is null || _template is null)
                return false;

            switch (_selectedModel)
            {
                case TextElement text:
                    _template.Text.Remove(text);
                    break;

                case QrElement qr:
                    _template.QrCodes.Remove(qr);
                    break;
            }

            // Clearing first tells listeners the selection is gone, and it leaves no model for
            // ReselectCurrentModel to look for during Rebuild.
            ClearSelection();
            Rebuild();
            TemplateChanged?.Invoke();

            return true;
        }


        /// <summary>
        /// Makes the control visible, stores the inputs and creates a renderer. The renderer's
        /// definition lookup reads ResolveQrDefinition each time it is called, so setting that
        /// property later still takes effect. The canvas is then rebuilt at once.
        /// </summary>
        public void SetData(Templates template, LabelRow row, IQrCodeRenderer qr, QrPayloadBuilder gs1)
        {
            this.Visibility = System.Windows.Visibility.Visible;
            _template = template;
            _row = row;
            _qr = qr;
            _gs1 = gs1;
            _visualRenderer = new LabelVisualRenderer(
                qr,
                gs1,
                id => ResolveQrDefinition?.Invoke(id)); Rebuild();
        }
        private void RebuildIfPossible()
        {
            if (_template is null || _row is null || _visualRenderer is null) return;
            Rebuild();
        }
        private void Rebuild()
        {
            if (_template is null || _row is null || _visualRenderer is null) return;
            // Clearing discards every Border, so _selected points at a detached Border until
            // ReselectCurrentModel replaces it.
            PART_Canvas.Children.Clear();
            // Size canvas
            double labelWpx = _template.WidthIn * DipsPerInch;
            double labelHpx = _template.HeightIn * DipsPerInch;
            PART_Canvas.Width = labelWpx;
            PART_Canvas.Height = labelHpx;
            this.Width = labelWpx;
            this.Height = labelHpx;
            PART_LabelBorder.Width = labelWpx;
            PART_LabelBorder.Height = labelHpx;
            // Text items are added before QR items, so QR items are drawn on top where they
            // overlap.
            foreach (var te in _template.Text)
            {
                var textVisual = _visualRenderer.BuildTextVisual(te, _row, false);
                var item = MakeDesignerItem(textVisual, te, te.XIn, te.YIn);
                PART_Canvas.Children.Add(item);
            }
            foreach (var qe in _template.QrCodes)
            {
                var qrVisual = _visualRenderer.BuildQrVisual(qe, _row);
                // A QR element whose visual is null gets no Border, so it cannot be selected or
                // dragged on the canvas.
                if (qrVisual is null) continue;
                var item = MakeDesignerItem(qrVisual, qe, qe.XIn, qe.YIn);
                PART_Canvas.Children.Add(item);
            }
            // restore selection if still exists
            ReselectCurrentModel();
        }
        /// <summary>
        /// Shows or hides the grid by swapping the canvas background brush.
        /// </summary>
        public void SetGridVisible(bool visible)
        {
            if (!visible)
            {
                // A transparent brush, unlike no brush, keeps empty canvas areas hit-testable for
                // clicks and drops.
                PART_Canvas.Background = Brushes.Transparent;
                return;
            }
            // The grid size in canvas units. For example, 0.1 in gives 9.6 units.
            double gridPx = GridSpacingIn * DipsPerInch;
            // Black lines at alpha 50 of 255, so the grid stays faint.
            var pen = new Pen(new SolidColorBrush(Color.FromArgb(50, 0, 0, 0)), 1);

            var group = new GeometryGroup();
            // Each tile draws only its top and left edges, and tiling these edges forms the full
            // grid.
            group.Children.Add(new LineGeometry(new Point(0, 0), new Point(gridPx, 0)));
            group.Children.Add(new LineGeometry(new Point(0, 0), new Point(0, gridPx)));

            var drawing = new GeometryDrawing
            {
                Pen = pen,
                Geometry = group
            };
            // Absolute viewport units make each tile exactly gridPx in size instead of a fraction
            // of the canvas.
            PART_Canvas.Background = new DrawingBrush(drawing)
            {
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, 0, gridPx, gridPx),
                ViewportUnits = BrushMappingMode.Absolute
            };
        }
        /// <summary>
        /// Wraps a rendered visual in a Grid with a resize thumb in the bottom-right corner, hidden
        /// until the item is selected, inside a Border placed at the model's inch position. The
        /// Border and the thumb both carry the model in Tag, so the mouse and resize handlers know
        /// which element to change.
        /// </summary>
        private Border MakeDesignerItem(FrameworkElement child, object model, double xIn, double yIn)
        {
            // The Grid and Border copy the child's size here, so resize code must update all three
            // together.
            var innerGrid = new Grid { Width = child.Width, Height = child.Height };
            innerGrid.Children.Add(child);

            // Resize Thumb
            var thumb = new Thumb
            {
                Width = 10,
                Height = 10,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Cursor = Cursors.SizeNWSE,
                Background = System.Windows.Media.Brushes.DodgerBlue,
                Visibility = Visibility.Collapsed,
                Tag = model
            };

            thumb.DragStarted += ResizeThumb_DragStarted;
            thumb.DragDelta += ResizeThumb_DragDelta;
            thumb.DragCompleted += ResizeThumb_DragCompleted;


            innerGrid.Children.Add(thumb);

            var border = new Border
            {
                Child = innerGrid,
                Background = Brushes.Transparent,
                SnapsToDevicePixels = true,
                Tag = model,
                Width = child.Width,
                Height = child.Height
            };

            ApplyDeselectedBorderStyle(border);

            Canvas.SetLeft(border, xIn * DipsPerInch);
            Canvas.SetTop(border, yIn * DipsPerInch);

            border.MouseLeftButtonDown += Item_MouseLeftButtonDown;
            border.MouseMove += Item_MouseMove;
            border.MouseLeftButtonUp += Item_MouseLeftButtonUp;
            return border;
        }
        /// <summary>
        /// Matches by reference. If the model is gone, the selection is dropped and listeners get
        /// null. If it is found, it is selected without notification, so a rebuild does not repeat
        /// selection events.
        /// </summary>
        private void ReselectCurrentModel() // Re-select same model after rebuild
        {
            if (_selectedModel is null) return;
            foreach (var child in PART_Canvas.Children.OfType<Border>())
            {
                if (child.Tag == _selectedModel)
                {
                    Select(child, false);
                    return;
                }
            }
            _selected = null;
            _selectedModel = null;
            SelectedElementChanged?.Invoke(null); // reflect the removed element in the editor
        }

        /// <summary>
        /// Selects the first item whose text FieldKey or QR DefinitionId matches the key, ignoring
        /// case, so "sku" matches "SKU". Listeners are notified, and the method returns false when
        /// nothing matches.
        /// </summary>
        public bool SelectByFieldKey(string key)
        {
            foreach (var child in PART_Canvas.Children.OfType<Border>())
            {
                var match = child.Tag switch
                {
                    TextElement te => string.Equals(te.FieldKey, key, StringComparison.OrdinalIgnoreCase),
                    QrElement qe => string.Equals(qe.DefinitionId, key, StringComparison.OrdinalIgnoreCase),
                    _ => false
                };
                if (match)
                {
                    Select(child);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Restores the previous item's deselected style and hides its thumb. It then highlights
        /// the new item, records its model, shows its thumb and, if asked, notifies listeners.
        /// </summary>
        private void Select(Border b, bool notify = true)
        {
            if (_selected != null)
            {
                ApplyDeselectedBorderStyle(_selected);

                var oldThumb = FindResizeThumb(_selected); // Hide thumb on previous selection
                if (oldThumb is null)
                    return;

                oldThumb.Visibility = Visibility.Collapsed; 
            }

            _selected = b;
            // The selection outline is drawn even on elements that have their own template border.
            _selected.BorderBrush = System.Windows.Media.Brushes.DodgerBlue;
            _selected.BorderThickness = new Thickness(1.5);
            _selectedModel = b.Tag;

            var thumb = FindResizeThumb(_selected); // Show thumb on new selection
            if (thumb is null) return;

            thumb.Visibility = Visibility.Visible;
            if (notify) SelectedElementChanged?.Invoke(_selectedModel);

        }
        private void ClearSelection() // Clear selection and notify external editors
        {
            if (_selected != null)
            {
                ApplyDeselectedBorderStyle(_selected);
                var thumb = FindResizeThumb(_selected);
                if (thumb is null)
                    return;

                thumb.Visibility = Visibility.Collapsed;
            }

            _selected = null;
            _selectedModel = null;

            SelectedElementChanged?.Invoke(null);
        }

        /// <summary>
        /// Only text elements with a positive border thickness and a non-blank colour count; QR
        /// elements never do.
        /// </summary>
        private static bool HasOwnVisibleBorder(object? model)
        {
            return model is TextElement text
                && text.BorderThicknessPt > 0
                && !string.IsNullOrWhiteSpace(text.BorderColorHex);
        }

        private static void ApplyDeselectedBorderStyle(Border border)
        {
            // When an element has its own border defined by the template,
            // let that border be the only visible border. This prevents the
            // extra editor/selection border from showing over the element border.
            if (HasOwnVisibleBorder(border.Tag))
            {
                border.BorderBrush = Brushes.Transparent;
                border.BorderThickness = new Thickness(0);
                return;
            }

            // Otherwise a faint 1-unit black outline at alpha 40 keeps unselected elements visible
            // on the canvas.
            border.BorderBrush = new SolidColorBrush(Color.FromArgb(40, 0, 0, 0));
            border.BorderThickness = new Thickness(1);
        }

        /// <summary>
        /// Relies on the Border → Grid → Thumb structure built by MakeDesignerItem.
        /// </summary>
        private Thumb? FindResizeThumb(Border b) // Find the resize thumb inside a selected item border (returns null if none is found)
        {
            if (b.Child is not Grid grid) return null;
            return grid.Children.OfType<Thumb>().FirstOrDefault();
        }

        /// <summary>
        /// Clearing the thumb lets MouseMove drag again. The size changes made during DragDelta are
        /// reported to listeners only here.
        /// </summary>
        private void ResizeThumb_DragCompleted(object sender, DragCompletedEventArgs e) // Stop resizing
        {
            _activeResizeThumb = null;
            TemplateChanged?.Invoke();
            SelectedElementChanged?.Invoke(_selectedModel);
        }
        /// <summary>
        /// Starts a move: selects the item, takes keyboard focus so Delete works, records the start
        /// positions and captures the mouse, so moves keep arriving even when the pointer leaves
        /// the Border.
        /// </summary>
        private void Item_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Border b) return;
            // Presses that start inside the resize thumb are left to the thumb's drag events.
            if (FindAncestor<Thumb>(e.OriginalSource as DependencyObject) != null) return;
            Select(b);
            var selectedBorder = _selected ?? b;
            Focus();
            Keyboard.Focus(this);
            _isDragging = true;
            _dragStartMouse = e.GetPosition(PART_Canvas);
            _dragStartElementPos = new Point(
                Canvas.GetLeft(selectedBorder),
                Canvas.GetTop(selectedBorder));
            selectedBorder.CaptureMouse();
            e.Handled = true;
        }
        private void Item_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDragging || _selected is null)
                return;

            if (sender is not Border b)
                return;

            if (!b.IsMouseCaptured)
                return;

            if (_activeResizeThumb is not null)
                return;

            // For example, start mouse (100, 50), start element (96, 48) and current mouse (130,
            // 60) give a next position of (126, 58) units.
            Point current = e.GetPosition(PART_Canvas);

            double deltaX = current.X - _dragStartMouse.X;
            double deltaY = current.Y - _dragStartMouse.Y;

            double nextLeft = _dragStartElementPos.X + deltaX;
            double nextTop = _dragStartElementPos.Y + deltaY;

            // Clamp against preview panel bounds.
            double maxLeft = PART_Canvas.Width - b.Width;
            double maxTop = PART_Canvas.Height - b.Height;

            nextLeft = Clamp(nextLeft, 0, maxLeft);
            nextTop = Clamp(nextTop, 0, maxTop);
            // Snap to configured grid, then clamp.
            double nextXIn = SnapToIncrement(nextLeft / DipsPerInch);
            double nextYIn = SnapToIncrement(nextTop / DipsPerInch);
            switch (b.Tag)
            {
                case TextElement te:
                {
                    var clamped = ClampElementPositionInInches(
                        nextXIn,
                        nextYIn,
                        te.WidthIn,
                        te.HeightIn);

                    // The model is updated during the drag, but TemplateChanged is raised only on
                    // mouse up.
                    te.XIn = clamped.x;
                    te.YIn = clamped.y;

                    Canvas.SetLeft(b, clamped.x * DipsPerInch);
                    Canvas.SetTop(b, clamped.y * DipsPerInch);
                    break;
                }
                // QR elements clamp with SizeIn as width and their drawn height, so a Code 128 can
                // sit lower than a square symbol of the same width.
                case QrElement qe:
                {
                    var clamped = ClampElementPositionInInches(
                        nextXIn,
                        nextYIn,
                        qe.SizeIn,
                        DrawnHeightIn(qe));

                    qe.XIn = clamped.x;
                    qe.YIn = clamped.y;

                    Canvas.SetLeft(b, clamped.x * DipsPerInch);
                    Canvas.SetTop(b, clamped.y * DipsPerInch);
                    break;
                }
            }
        }
        /// <summary>
        /// Finishes a move only for the Border that holds the mouse capture. It re-reads the canvas
        /// position, clamps it again in inches, writes it to the model, releases the capture and
        /// notifies listeners.
        /// </summary>
        private void Item_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Border b)
                return;

            if (!b.IsMouseCaptured)
                return;

            _isDragging = false;

            double left = Canvas.GetLeft(b);
            double top = Canvas.GetTop(b);

            double xIn = left / DipsPerInch;
            double yIn = top / DipsPerInch;

            switch (b.Tag)
            {
                case TextElement te:
                {
                    var clamped = ClampElementPositionInInches(
                        xIn,
                        yIn,
                        te.WidthIn,
                        te.HeightIn);

                    te.XIn = clamped.x;
                    te.YIn = clamped.y;

                    Canvas.SetLeft(b, te.XIn * DipsPerInch);
                    Canvas.SetTop(b, te.YIn * DipsPerInch);
                    break;
                }

                case QrElement qe:
                {
                    var clamped = ClampElementPositionInInches(
                        xIn,
                        yIn,
                        qe.SizeIn,
                        DrawnHeightIn(qe));

                    qe.XIn = clamped.x;
                    qe.YIn = clamped.y;

                    Canvas.SetLeft(b, qe.XIn * DipsPerInch);
                    Canvas.SetTop(b, qe.YIn * DipsPerInch);
                    break;
                }
            }

            b.ReleaseMouseCapture();

            TemplateChanged?.Invoke();
            SelectedElementChanged?.Invoke(_selectedModel);

            e.Handled = true;
        }
        /// <summary>
        /// Records the active thumb and ends any move in progress, so MouseMove leaves the
        /// element's position alone during the resize.
        /// </summary>
        private void ResizeThumb_DragStarted(object sender, DragStartedEventArgs e)
        {
            if (sender is not Thumb thumb)
                return;

            _activeResizeThumb = thumb;
            _isDragging = false;
        }
        /// <summary>
        /// Adds the thumb's change to the selected Border's current size, clamps and snaps it, and
        /// then stores the result on the model.
        /// </summary>
        private void ResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (sender is not Thumb thumb) return;
            if (_template is null) return;
            if (_selected is null) return;
            var dx = e.HorizontalChange;
            var dy = e.VerticalChange;
            switch (thumb.Tag)
            {
                case TextElement te:
                    {
                        // Text has a minimum of 24 × 18 units and may not pass the right or bottom
                        // edge. For example, at left 288 on a 384-unit canvas the width is capped
                        // at 96.
                        double newW = Math.Max(24, _selected.Width + dx);
                        double newH = Math.Max(18, _selected.Height + dy);
                        double left = Canvas.GetLeft(_selected);
                        double top = Canvas.GetTop(_selected);
                        // Prevent resizing beyond right/bottom edge of preview
                        newW = Math.Min(newW, PART_Canvas.Width - left);
                        newH = Math.Min(newH, PART_Canvas.Height - top);
                        // RefreshTextElementInPlace re-renders the text, and the Border takes the
                        // rendered visual's size rather than newW and newH directly.
                        te.WidthIn = SnapToIncrement(newW / DipsPerInch);
                        te.HeightIn = SnapToIncrement(newH / DipsPerInch);
                        RefreshTextElementInPlace(_selected, te);
                        break;
                    }
                case QrElement qe:
                    {
                        // QR / 2D barcode
                        double newW;
                        double newH;

                        // Keep the normal square behavior for QR codes.
                        // Allow non-square resizing for Code 128 barcodes.
                        if (ResolveQrDefinition?.Invoke(qe.DefinitionId)?.Symbology == BarcodeSymbology.Code128)
                        {
                            newW = Math.Max(24, _selected.Width + dx);
                            newH = Math.Max(12, _selected.Height + dy);
                        }
                        else
                        {
                            // Square symbols follow the pointer delta of larger size, so
                            // dragging along either axis grows or shrinks them.
                            double v = Math.Abs(dx) >= Math.Abs(dy) ? dx : dy;
                            newW = newH = Math.Max(24, _selected.Width + v);
                        }

                        double left = Canvas.GetLeft(_selected);
                        double top = Canvas.GetTop(_selected);

                        // Clamp to preview edges
                        newW = Math.Min(newW, PART_Canvas.Width - left);
                        newH = Math.Min(newH, PART_Canvas.Height - top);

                        qe.SizeIn = SnapToIncrement(newW / DipsPerInch);

                        // Recalculate actual clamped pixel size after inch snapping
                        newW = qe.SizeIn * DipsPerInch;

                        if (ResolveQrDefinition?.Invoke(qe.DefinitionId)?.Symbology == BarcodeSymbology.Code128)
                        {
                            // Only Code 128 keeps its own height. Other symbologies stay square at
                            // the snapped width.
                            qe.HeightIn = SnapToIncrement(newH / DipsPerInch);
                            newH = qe.HeightIn * DipsPerInch;
                        }
                        else
                        {
                            newH = newW;
                        }

                        // The Border, inner Grid and visual (the first non-Thumb child) are
                        // resized together. The thumb stays in the bottom-right corner through its
                        // alignment.
                        _selected.Width = newW;
                        _selected.Height = newH;

                        if (_selected.Child is Grid innerGrid)
                        {
                            innerGrid.Width = newW;
                            innerGrid.Height = newH;

                            var qrImage = innerGrid.Children
                                .OfType<FrameworkElement>()
                                .FirstOrDefault(x => x is not Thumb);

                            if (qrImage is not null)
                            {
                                qrImage.Width = newW;
                                qrImage.Height = newH;
                            }
                        }
                        break;
                    }
            }
        }

        private void PART_Canvas_DragOver(object sender, DragEventArgs e)
        {
            // Only sidebar chips are accepted, as a copy. Any other data shows the no-drop cursor.
            if (e.Data.GetData(typeof(DesignerSidebarChip)) is DesignerSidebarChip)
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }
        /// <summary>
        /// Adds an element for a dropped chip with its top-left corner at the drop point. For
        /// example, a drop at (192, 48) becomes (2.0, 0.5) in. The canvas is then rebuilt and
        /// listeners are notified; the new element is not selected.
        /// </summary>
        private void PART_Canvas_Drop(object sender, DragEventArgs e)
        {
            if (_template is null || _row is null) return;
            if (e.Data.GetData(typeof(DesignerSidebarChip)) is not DesignerSidebarChip chip) return;
            var pos = e.GetPosition(PART_Canvas);
            double xIn = pos.X / DipsPerInch;
            double yIn = pos.Y / DipsPerInch;
            switch (chip.ChipType)
            {
                case DesignerSidebarChipType.CsvField:
                case DesignerSidebarChipType.DataField:
                    AddDroppedTextElement(chip, xIn, yIn);
                    // CSV and data field chips add a sample value for their key to the preview row
                    // only if the row has none. An existing value is never overwritten.
                    if (!_row.Fields.ContainsKey(chip.Key)) _row.Fields[chip.Key] = chip.SampleValue ?? chip.DisplayName;
                    break;

                // Custom fields add only the text element and leave the sample row unchanged.
                case DesignerSidebarChipType.CustomField:
                    AddDroppedTextElement(chip, xIn, yIn);
                    break;
                case DesignerSidebarChipType.QrElement:
                {
                    // The barcode flag only decides which height is used when clamping the new 0.8
                    // in element.
                    bool isBarcode = ResolveQrDefinition?.Invoke(chip.Key)?.Symbology == BarcodeSymbology.Code128;

                    var element = new QrElement
                    {
                        DefinitionId = chip.Key,
                        XIn = xIn,
                        YIn = yIn,
                        SizeIn = 0.8
                    };

                    var clamped = ClampElementPositionInInches(
                        element.XIn,
                        element.YIn,
                        element.SizeIn,
                        isBarcode ? element.HeightIn : element.SizeIn);

                    element.XIn = clamped.x;
                    element.YIn = clamped.y;

                    _template.QrCodes.Add(element);
                    break;
                }
            }
            Rebuild();
            TemplateChanged?.Invoke();
        }

        /// <summary>
        /// Places a chip as a text element at inch coordinates given by the caller, whatever its
        /// chip type. Like a data field drop, it fills a missing sample value before rebuilding and
        /// notifying listeners.
        /// </summary>
        public void PlaceFieldOnCanvas(DesignerSidebarChip chip, double xIn, double yIn)
        {
            if (_template is null || _row is null)
                return;

            AddDroppedTextElement(chip, xIn, yIn);

            if (!_row.Fields.ContainsKey(chip.Key))
                _row.Fields[chip.Key] = chip.SampleValue ?? chip.DisplayName;

            Rebuild();
            TemplateChanged?.Invoke();
        }
        /// <summary>
        /// New text defaults to 1.2 × 0.35 in, with fonts from 6 to 16 pt. It is clamped to fit, so
        /// a drop at x = 3.5 on a 4 in label moves to x = 2.8.
        /// </summary>
        private void AddDroppedTextElement(DesignerSidebarChip chip, double xIn, double yIn)
        {
            if (_template is null)
                return;

            var element = new TextElement
            {
                FieldKey = chip.Key,
                XIn = xIn,
                YIn = yIn,
                WidthIn = 1.2,
                HeightIn = 0.35,
                MaxFontSizePt = 16,
                MinFontSizePt = 6,
                FieldName = chip.DisplayName
            };

            var clamped = ClampElementPositionInInches(
                element.XIn,
                element.YIn,
                element.WidthIn,
                element.HeightIn);

            element.XIn = clamped.x;
            element.YIn = clamped.y;

            _template.Text.Add(element);
        }
        private void PART_Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only presses whose source is the canvas itself, meaning its empty area, clear the
            // selection.
            if (e.Source == PART_Canvas)
            {
                ClearSelection();
                Focus();
                Keyboard.Focus(this);
            }
        }

        /// <summary>
        /// Replaces only the rendered visual of one item while keeping its Border, selection and
        /// thumb. This is cheaper than Rebuild during a resize drag.
        /// </summary>
        private void RefreshTextElementInPlace(Border selectedBorder, TextElement t)
        {
            if (_row is null || _visualRenderer is null)
                return;

            if (selectedBorder.Child is not Grid grid)
                return;

            var updatedVisual = _visualRenderer.BuildTextVisual(t, _row, false);

            selectedBorder.Width = updatedVisual.Width;
            selectedBorder.Height = updatedVisual.Height;

            grid.Width = updatedVisual.Width;
            grid.Height = updatedVisual.Height;

            var oldVisual = grid.Children
                .OfType<FrameworkElement>()
                .FirstOrDefault(x => x is not Thumb);

            if (oldVisual is not null)
                grid.Children.Remove(oldVisual);

            // Inserting at index 0 keeps the thumb after the visual, so the thumb stays drawn on
            // top.
            grid.Children.Insert(0, updatedVisual);
        }

        /// <summary>
        /// The nearest visual ancestor of type T, starting at <paramref name="current"/> itself.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
        {
            // Returns null when the walk reaches the root without finding a T.
            while (current != null && current is not T)
            {
                current = VisualTreeHelper.GetParent(current);
            }
            return current as T;
        }

        private static double Clamp(double value, double min, double max)
        {
            // When the range is empty, the minimum wins: Clamp(5, 0, -1) returns 0, which pins an
            // oversized element to the top or left edge.
            if (max < min)
                return min;

            return Math.Max(min, Math.Min(value, max));
        }
        private double SnapToIncrement(double valueIn)
        {
            if (!SnapToGrid)
                return valueIn;

            // Rounds to the nearest multiple, so 1.26 with a 0.1 spacing becomes 1.3.
            return Math.Round(valueIn / GridSpacingIn) * GridSpacingIn;
        }
        /// <summary>
        /// The height the element is drawn at: HeightIn for a Code 128, SizeIn for a square symbol.
        /// </summary>
        private double DrawnHeightIn(QrElement qe) =>
            ResolveQrDefinition?.Invoke(qe.DefinitionId)?.Symbology == BarcodeSymbology.Code128 ? qe.HeightIn : qe.SizeIn;
        /// <summary>
        /// Keeps an element of the given inch size inside the template. For example, on a 4 in wide
        /// label an element 1.2 in wide at x = 3.5 is moved to 2.8. Without a template, the
        /// position is returned unchanged.
        /// </summary>
        private (double x, double y) ClampElementPositionInInches(
    double xIn,
    double yIn,
    double widthIn,
    double heightIn)
        {
            if (_template is null)
                return (xIn, yIn);

            double maxX = _template.WidthIn - widthIn;
            double maxY = _template.HeightIn - heightIn;

            return
            (
                Clamp(xIn, 0, maxX),
                Clamp(yIn, 0, maxY)
            );
        }
    }
}
