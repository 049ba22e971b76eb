/*
 * Handles the window's license-file and folder pickers and the mouse work on the receipt preview:
 * panning, wheel and double-tap zoom, and drawing annotation markers. Picker handlers write the
 * chosen path or file content into the view model's SystemSettings or Licensing part, and the
 * banner text asks for a separate save-all action to confirm. The pointer handlers share instance
 * state: the pan and draw flags, the pan start point and offsets, the live preview shape and the
 * live pen point list. Press starts a gesture, move updates it, and release or capture loss ends
 * it and resets the state. RenderAnnotationsOnCanvas clears AnnotationCanvas and rebuilds it from
 * the workspace's CurrentAnnotations.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using AiAccounting.App.ViewModels;
using AiAccounting.Core.Domain;

namespace AiAccounting.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Only the first picked file is read, as text, and its content goes to
    /// VerifyLicenseFileContent. A cancelled picker returns an empty list, so nothing happens. The
    /// filter accepts both *.lic and *.json names.
    /// </summary>
    private async void OnImportLicenseFileClick(object? sender, RoutedEventArgs e)
    {
        // Every handler here returns silently when DataContext is not a MainWindowViewModel, so a
        // click before binding does nothing.
        if (DataContext is not MainWindowViewModel vm) return;

        var topLevel = this;
        var storageProvider = topLevel.StorageProvider;

        var options = new FilePickerOpenOptions
        {
            Title = "选择管理员签发的离线许可证文件 (license.lic)",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("QualeVia License (.lic)") { Patterns = new[] { "*.lic", "*.json" } } }
        };

        var files = await storageProvider.OpenFilePickerAsync(options);
        if (files.Count > 0)
        {
            var file = files[0];
            // The stream and reader are disposed when the block ends, after the whole content has
            // been read.
            await using var stream = await file.OpenReadAsync();
            using var reader = new StreamReader(stream);
            var content = await reader.ReadToEndAsync();
            vm.Licensing.VerifyLicenseFileContent(content);
        }
    }

    /// <summary>
    /// Returns the local path of the picked folder, or null when the picker is cancelled or
    /// TryGetLocalPath finds no local path. The current path only sets where the picker starts.
    /// </summary>
    private async System.Threading.Tasks.Task<string?> PickDirectoryPathAsync(string title, string? currentPath)
    {
        IStorageFolder? suggestedFolder = null;
        if (!string.IsNullOrWhiteSpace(currentPath))
        {
            // A path with an extension is treated as a file and its folder is used, so
            // "C:\data\app.db" gives "C:\data", while "C:\data" stays as is.
            var dirPath = Path.HasExtension(currentPath) ? (Path.GetDirectoryName(currentPath) ?? string.Empty) : currentPath;
            // The start location is suggested only for an existing directory; otherwise it stays
            // null and the picker uses its default.
            if (!string.IsNullOrWhiteSpace(dirPath) && Directory.Exists(dirPath))
            {
                suggestedFolder = await StorageProvider.TryGetFolderFromPathAsync(dirPath);
            }
        }

        var options = new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            SuggestedStartLocation = suggestedFolder
        };

        var folders = await StorageProvider.OpenFolderPickerAsync(options);
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    /// <summary>
    /// Changes only the folder of the database path and keeps its file name.
    /// </summary>
    private async void OnBrowseSqliteFolderClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;

        var currentPath = vm.SystemSettings.LocalSqlitePath;
        var fileName = Path.GetFileName(currentPath);
        // An empty path, or a name that does not end in .db in any letter case, gets the fixed
        // default name. For example "D:\x\ledger.sqlite" gives up "ledger.sqlite".
        if (string.IsNullOrWhiteSpace(fileName) || !fileName.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
        {
            fileName = "ai_accounting_encrypted.db";
        }

        var selectedDir = await PickDirectoryPathAsync("SQLite (SQLCipher) 暗号化データベースの保存先フォルダを選択", currentPath);
        if (!string.IsNullOrWhiteSpace(selectedDir))
        {
            // For example, folder "E:\secure" with name "ledger.db" gives "E:\secure\ledger.db".
            // Nothing is persisted here.
            vm.SystemSettings.LocalSqlitePath = Path.Combine(selectedDir, fileName);
            vm.SystemSettings.StatusBanner = $"✓ SQLite 保存先を選択しました: {vm.SystemSettings.LocalSqlitePath}（上部の「設定をすべて暗号化保存」で確定）";
        }
    }

    private async void OnBrowseAttachmentFolderClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;

        var selectedDir = await PickDirectoryPathAsync("証憑画像・PDF の暗号化保存先ルートフォルダを選択", vm.SystemSettings.AttachmentStoragePath);
        if (!string.IsNullOrWhiteSpace(selectedDir))
        {
            // Unlike the SQLite path, this stores the bare folder with no file name.
            vm.SystemSettings.AttachmentStoragePath = selectedDir;
            vm.SystemSettings.StatusBanner = $"✓ 証憑保存先ルートを選択しました: {selectedDir}（上部の「設定をすべて暗号化保存」で確定）";
        }
    }

    private async void OnBrowseHotFolderClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;

        var selectedDir = await PickDirectoryPathAsync("スキャナ Hot Folder 自動取込監視先フォルダを選択", vm.SystemSettings.HotFolderScannerPath);
        if (!string.IsNullOrWhiteSpace(selectedDir))
        {
            vm.SystemSettings.HotFolderScannerPath = selectedDir;
            vm.SystemSettings.StatusBanner = $"✓ Hot Folder 監視先を選択しました: {selectedDir}（上部の「設定をすべて暗号化保存」で確定）";
        }
    }

    // =========================================================================
    // プレビューのマウス操作（パン・アノテーション）
    // =========================================================================

    private void OnPreviewPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Presses are ignored while no preview image is loaded.
        if (DataContext is not MainWindowViewModel vm || !vm.Workspace.HasPreviewImage)
            return;

        // Pan uses viewport coordinates, while drawing uses AnnotationCanvas coordinates from the
        // click position.
        var point = e.GetCurrentPoint(ReceiptPreviewViewport);
        var tool = vm.Workspace.ActiveAnnotationTool;

        // ① 中ボタンでビューリセット
        if (point.Properties.IsMiddleButtonPressed)
        {
            vm.Workspace.ResetImageView();
            e.Handled = true;
            return;
        }

        // ② 右クリック、またはパンモードでの左クリックでパン
        if (point.Properties.IsRightButtonPressed || (point.Properties.IsLeftButtonPressed && tool == "PAN"))
        {
            // The pointer position and offsets at the start are stored, so each move sets an
            // absolute offset from them instead of adding up small steps.
            _isPanningPreview = true;
            _panStartPoint = point.Position;
            _panStartOffsetX = vm.Workspace.PanOffsetX;
            _panStartOffsetY = vm.Workspace.PanOffsetY;

            // Capture keeps move and release events coming to the viewport when the pointer leaves
            // it during the drag.
            e.Pointer.Capture(ReceiptPreviewViewport);
            ReceiptPreviewViewport.Cursor = new Cursor(StandardCursorType.SizeAll);
            e.Handled = true;
            return;
        }

        // ③ マーカー要素の配置・描画
        if (!point.Properties.IsLeftButtonPressed) return;

        // The click is clamped to the image's pixel area, so markers never start outside it.
        var clickPos = e.GetPosition(AnnotationCanvas);
        var clampedClick = ClampToCanvas(clickPos, vm.Workspace);
        var color = vm.Workspace.ActiveAnnotationColor;

        // (A) 吹き出しテキスト要素
        if (tool == "TEXT")
        {
            // An empty or whitespace note gets a default label; other text is trimmed.
            var noteText = string.IsNullOrWhiteSpace(vm.Workspace.AnnotationNoteText) ? "要確認" : vm.Workspace.AnnotationNoteText.Trim();
            var textAnn = new ReceiptAnnotationItem
            {
                ToolType = "TEXT",
                ColorHex = color,
                X = clampedClick.X,
                Y = clampedClick.Y,
                Text = noteText
            };

            // A text note is committed at once on press, with no drag and no live shape.
            vm.Workspace.AddAnnotation(textAnn);
            e.Handled = true;
            return;
        }

        // (B) 円形、四角形、フリーハンド線の描画
        if (tool == "CIRCLE" || tool == "RECT" || tool == "PEN")
        {
            _isDrawingAnnotation = true;
            _drawStartCanvasPoint = clampedClick;

            e.Pointer.Capture(ReceiptPreviewViewport);
            ReceiptPreviewViewport.Cursor = new Cursor(StandardCursorType.Cross);

            var strokeBrush = new SolidColorBrush(Color.Parse(color));
            // The fill uses alpha 38 of 255 with the stroke's RGB.
            var fillBrush = CreateSemiTransparentFill(color, 38);

            if (tool == "CIRCLE")
            {
                // The shape starts at 2x2 at the click point and the move handler resizes it.
                _livePreviewShape = new Avalonia.Controls.Shapes.Ellipse
                {
                    Stroke = strokeBrush,
                    StrokeThickness = 4.5,
                    Fill = fillBrush,
                    Width = 2,
                    Height = 2
                };
                Canvas.SetLeft(_livePreviewShape, clampedClick.X);
                Canvas.SetTop(_livePreviewShape, clampedClick.Y);
                AnnotationCanvas.Children.Add(_livePreviewShape);
            }
            else if (tool == "RECT")
            {
                _livePreviewShape = new Avalonia.Controls.Shapes.Rectangle
                {
                    Stroke = strokeBrush,
                    StrokeThickness = 4.0,
                    Fill = fillBrush,
                    RadiusX = 6,
                    RadiusY = 6,
                    Width = 2,
                    Height = 2
                };
                Canvas.SetLeft(_livePreviewShape, clampedClick.X);
                Canvas.SetTop(_livePreviewShape, clampedClick.Y);
                AnnotationCanvas.Children.Add(_livePreviewShape);
            }
            else if (tool == "PEN")
            {
                // The stroke is kept as model points in _livePenPoints, and the Polyline shows the
                // same points.
                _livePenPoints = new System.Collections.Generic.List<AnnotationPointDto>
                {
                    new AnnotationPointDto { X = clampedClick.X, Y = clampedClick.Y }
                };

                _livePreviewShape = new Avalonia.Controls.Shapes.Polyline
                {
                    Stroke = strokeBrush,
                    StrokeThickness = 4.5,
                    StrokeLineCap = PenLineCap.Round,
                    StrokeJoin = PenLineJoin.Round,
                    Points = new System.Collections.Generic.List<Point> { clampedClick }
                };
                AnnotationCanvas.Children.Add(_livePreviewShape);
            }

            e.Handled = true;
        }
    }

    private void OnPreviewPointerMoved(object? sender, PointerEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;

        // Panning is checked first, so a drag can never pan and draw at once.
        if (_isPanningPreview)
        {
            var current = e.GetPosition(ReceiptPreviewViewport);
            // For example, start (100,100), start offset (20,0) and pointer (130,90) give offset
            // (50,-10).
            var dx = current.X - _panStartPoint.X;
            var dy = current.Y - _panStartPoint.Y;

            vm.Workspace.PanOffsetX = _panStartOffsetX + dx;
            vm.Workspace.PanOffsetY = _panStartOffsetY + dy;
            e.Handled = true;
            return;
        }

        if (_isDrawingAnnotation && _livePreviewShape != null)
        {
            var currentPos = e.GetPosition(AnnotationCanvas);
            var clampedMove = ClampToCanvas(currentPos, vm.Workspace);
            var tool = vm.Workspace.ActiveAnnotationTool;

            if (tool == "CIRCLE" || tool == "RECT")
            {
                // Min and Abs keep the box correct when dragging up or left. Start (50,50) and
                // pointer (30,80) give x=30, y=50, w=20, h=30; the live size is never below 4.
                var x = Math.Min(_drawStartCanvasPoint.X, clampedMove.X);
                var y = Math.Min(_drawStartCanvasPoint.Y, clampedMove.Y);
                var w = Math.Max(4, Math.Abs(clampedMove.X - _drawStartCanvasPoint.X));
                var h = Math.Max(4, Math.Abs(clampedMove.Y - _drawStartCanvasPoint.Y));

                Canvas.SetLeft(_livePreviewShape, x);
                Canvas.SetTop(_livePreviewShape, y);
                _livePreviewShape.Width = w;
                _livePreviewShape.Height = h;
            }
            else if (tool == "PEN")
            {
                if (_livePreviewShape is Avalonia.Controls.Shapes.Polyline polyline)
                {
                    // Each move appends a point, and the polyline's point list is rebuilt from the
                    // whole list, so the work grows with stroke length.
                    _livePenPoints.Add(new AnnotationPointDto { X = clampedMove.X, Y = clampedMove.Y });
                    var pts = new Avalonia.Points();
                    foreach (var p in _livePenPoints)
                    {
                        pts.Add(new Point(p.X, p.Y));
                    }
                    polyline.Points = pts;
                }
            }

            e.Handled = true;
        }
    }

    private void OnPreviewPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Ending a pan only clears the flag, frees capture and restores the cursor, because the
        // offsets were already set during the moves.
        if (_isPanningPreview)
        {
            _isPanningPreview = false;
            e.Pointer.Capture(null);
            UpdateViewportCursor();
            e.Handled = true;
            return;
        }

        if (_isDrawingAnnotation && DataContext is MainWindowViewModel vm)
        {
            _isDrawingAnnotation = false;
            var releasePos = e.GetPosition(AnnotationCanvas);
            var clampedRelease = ClampToCanvas(releasePos, vm.Workspace);

            var tool = vm.Workspace.ActiveAnnotationTool;
            var color = vm.Workspace.ActiveAnnotationColor;
            // A copy is taken before the shared list is cleared for the next stroke, and the copy
            // becomes the annotation's Points.
            var penPointsSnapshot = _livePenPoints.ToList();

            // The reference is dropped here, but the live shape stays on the canvas until the next
            // RenderAnnotationsOnCanvas.
            _livePreviewShape = null;
            _livePenPoints.Clear();
            e.Pointer.Capture(null);
            UpdateViewportCursor();

            if (tool == "CIRCLE" || tool == "RECT")
            {
                var x = Math.Min(_drawStartCanvasPoint.X, clampedRelease.X);
                var y = Math.Min(_drawStartCanvasPoint.Y, clampedRelease.Y);
                var w = Math.Abs(clampedRelease.X - _drawStartCanvasPoint.X);
                var h = Math.Abs(clampedRelease.Y - _drawStartCanvasPoint.Y);

                // A click without a real drag, under 10 on both axes, gets a 64x38 box centred on
                // the press point, with left and top held at 0. Press (20,100) gives x=0, y=81.
                // Only the left and top edges are kept at 0 here.
                if (w < 10 && h < 10)
                {
                    w = 64;
                    h = 38;
                    x = Math.Max(0, _drawStartCanvasPoint.X - w / 2.0);
                    y = Math.Max(0, _drawStartCanvasPoint.Y - h / 2.0);
                }

                var ann = new ReceiptAnnotationItem
                {
                    ToolType = tool,
                    ColorHex = color,
                    X = x,
                    Y = y,
                    Width = w,
                    Height = h
                };

                vm.Workspace.AddAnnotation(ann);
            }
            else if (tool == "PEN" && penPointsSnapshot.Count >= 1)
            {
                // 終点を追加（1点のみの場合は微小なオフセットを付与）
                if (penPointsSnapshot.Count == 1 || 
                    Math.Abs(clampedRelease.X - penPointsSnapshot[penPointsSnapshot.Count - 1].X) > 0.5 || 
                    Math.Abs(clampedRelease.Y - penPointsSnapshot[penPointsSnapshot.Count - 1].Y) > 0.5)
                {
                    // A one-point stroke gets a second point shifted by 2 on both axes;
                    // RenderAnnotationsOnCanvas draws PEN only with more than one point. Otherwise
                    // the release point is added only if it moves more than 0.5 from the last
                    // point on either axis. Count is read before Add, so it is still 1.
                    penPointsSnapshot.Add(new AnnotationPointDto { 
                        X = clampedRelease.X + (penPointsSnapshot.Count == 1 ? 2 : 0), 
                        Y = clampedRelease.Y + (penPointsSnapshot.Count == 1 ? 2 : 0) 
                    });
                }

                var ann = new ReceiptAnnotationItem
                {
                    ToolType = "PEN",
                    ColorHex = color,
                    Points = penPointsSnapshot
                };

                vm.Workspace.AddAnnotation(ann);
            }
            else
            {
                // Reached when the tool is none of the drawing tools at release, for example after
                // a change during the drag. The redraw removes the unsaved live shape.
                RenderAnnotationsOnCanvas();
            }

            e.Handled = true;
        }
    }

    /// <summary>
    /// Losing capture aborts any pan or drawing without saving, and the redraw removes a half-drawn
    /// shape.
    /// </summary>
    private void OnPreviewPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        if (_isPanningPreview || _isDrawingAnnotation)
        {
            _isPanningPreview = false;
            _isDrawingAnnotation = false;
            _livePreviewShape = null;
            _livePenPoints.Clear();
            UpdateViewportCursor();
            RenderAnnotationsOnCanvas();
        }
    }

    /// <summary>
    /// PAN mode, or no bound view model, shows a hand cursor; every other tool shows a cross.
    /// </summary>
    private void UpdateViewportCursor()
    {
        if (DataContext is MainWindowViewModel vm && vm.Workspace.ActiveAnnotationTool != "PAN")
        {
            ReceiptPreviewViewport.Cursor = new Cursor(StandardCursorType.Cross);
        }
        else
        {
            ReceiptPreviewViewport.Cursor = new Cursor(StandardCursorType.Hand);
        }
    }

    /// <summary>
    /// Clamps to [0, image size], with at least 10 on each axis so an image of zero size still
    /// leaves room. On 800x600, (-5,900) becomes (0,600).
    /// </summary>
    private static Point ClampToCanvas(Point raw, WorkspaceViewModel ws)
    {
        var maxX = Math.Max(10, ws.ImagePixelWidth);
        var maxY = Math.Max(10, ws.ImagePixelHeight);
        var clampedX = Math.Clamp(raw.X, 0, maxX);
        var clampedY = Math.Clamp(raw.Y, 0, maxY);
        return new Point(clampedX, clampedY);
    }

    /// <summary>
    /// A colour that cannot be parsed falls back to the fixed red with the same alpha.
    /// </summary>
    private static SolidColorBrush CreateSemiTransparentFill(string colorHex, byte alpha)
    {
        try
        {
            var parsed = Color.Parse(colorHex);
            return new SolidColorBrush(Color.FromArgb(alpha, parsed.R, parsed.G, parsed.B));
        }
        catch
        {
            return new SolidColorBrush(Color.FromArgb(alpha, 239, 68, 68)); // #EF4444
        }
    }

    private void RenderAnnotationsOnCanvas()
    {
        if (AnnotationCanvas == null) return;
        // Clearing first means that hidden annotations, or a missing view model, leave the canvas
        // empty.
        AnnotationCanvas.Children.Clear();

        if (DataContext is not MainWindowViewModel vm || !vm.Workspace.ShowAnnotations)
            return;

        foreach (var ann in vm.Workspace.CurrentAnnotations)
        {
            Color color;
            // A bad stored colour falls back to the same red instead of throwing.
            try
            {
                color = Color.Parse(ann.ColorHex);
            }
            catch
            {
                color = Color.Parse("#EF4444");
            }

            var strokeBrush = new SolidColorBrush(color);
            var fillBrush = new SolidColorBrush(Color.FromArgb(38, color.R, color.G, color.B));

            switch (ann.ToolType)
            {
                case "CIRCLE":
                    // Saved sizes are drawn at least 8 wide and high, so tiny shapes stay visible.
                    var ellipse = new Avalonia.Controls.Shapes.Ellipse
                    {
                        Width = Math.Max(8, ann.Width),
                        Height = Math.Max(8, ann.Height),
                        Stroke = strokeBrush,
                        StrokeThickness = 4.5,
                        Fill = fillBrush
                    };
                    Canvas.SetLeft(ellipse, ann.X);
                    Canvas.SetTop(ellipse, ann.Y);
                    AnnotationCanvas.Children.Add(ellipse);
                    break;

                case "RECT":
                    var rect = new Avalonia.Controls.Shapes.Rectangle
                    {
                        Width = Math.Max(8, ann.Width),
                        Height = Math.Max(8, ann.Height),
                        RadiusX = 6,
                        RadiusY = 6,
                        Stroke = strokeBrush,
                        StrokeThickness = 4.0,
                        Fill = fillBrush
                    };
                    Canvas.SetLeft(rect, ann.X);
                    Canvas.SetTop(rect, ann.Y);
                    AnnotationCanvas.Children.Add(rect);
                    break;

                case "PEN":
                    // Pen strokes with fewer than two points are skipped.
                    if (ann.Points.Count > 1)
                    {
                        var pts = new Avalonia.Points();
                        foreach (var p in ann.Points)
                        {
                            pts.Add(new Point(p.X, p.Y));
                        }

                        var polyline = new Avalonia.Controls.Shapes.Polyline
                        {
                            Stroke = strokeBrush,
                            StrokeThickness = 4.5,
                            StrokeLineCap = PenLineCap.Round,
                            StrokeJoin = PenLineJoin.Round,
                            Points = pts
                        };
                        AnnotationCanvas.Children.Add(polyline);
                    }
                    break;

                case "TEXT":
                    // Text notes become a near-opaque bubble, alpha 235, in the annotation colour
                    // with white bold text at the stored point. Tool types with no case are not
                    // drawn.
                    var bubble = new Border
                    {
                        Background = new SolidColorBrush(Color.FromArgb(235, color.R, color.G, color.B)),
                        BorderBrush = Brushes.White,
                        BorderThickness = new Avalonia.Thickness(2),
                        CornerRadius = new Avalonia.CornerRadius(6),
                        Padding = new Avalonia.Thickness(10, 5),
                        Child = new TextBlock
                        {
                            Text = $"📌 {ann.Text}",
                            Foreground = Brushes.White,
                            FontSize = 16,
                            FontWeight = Avalonia.Media.FontWeight.Bold
                        }
                    };
                    Canvas.SetLeft(bubble, ann.X);
                    Canvas.SetTop(bubble, ann.Y);
                    AnnotationCanvas.Children.Add(bubble);
                    break;
            }
        }
    }

    private void OnPreviewPointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm || !vm.Workspace.HasPreviewImage)
            return;

        var delta = e.Delta.Y;
        // Deltas under 0.01 are ignored, so a horizontal-only scroll, with Y equal to 0, does not
        // zoom.
        if (Math.Abs(delta) < 0.01) return;

        // Each wheel event changes zoom by a fixed 0.15 whatever its size. Rounding to two
        // decimals stops float drift, and the clamp keeps 0.4 to 5.0, so 4.95 plus 0.15 gives 5.0.
        var step = delta > 0 ? 0.15 : -0.15;
        var nextZoom = Math.Round(vm.Workspace.ZoomLevel + step, 2);
        nextZoom = Math.Clamp(nextZoom, 0.4, 5.0);

        vm.Workspace.ZoomLevel = nextZoom;
        // At zoom 1.0 or less the pan is reset to the centre.
        if (nextZoom <= 1.0)
        {
            vm.Workspace.PanOffsetX = 0;
            vm.Workspace.PanOffsetY = 0;
        }

        e.Handled = true;
    }

    private void OnPreviewDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm || !vm.Workspace.HasPreviewImage)
            return;
        // Double-tap zoom works only in PAN mode, so double clicks while drawing do not change the
        // view.
        if (vm.Workspace.ActiveAnnotationTool != "PAN") return;

        // A view that differs from the default, zoom more than 0.05 from 1 or an offset over 1 on
        // either axis, is reset; an unchanged view zooms to 2.0 and keeps its pan.
        if (Math.Abs(vm.Workspace.ZoomLevel - 1.0) > 0.05 || 
            Math.Abs(vm.Workspace.PanOffsetX) > 1.0 || 
            Math.Abs(vm.Workspace.PanOffsetY) > 1.0)
        {
            vm.Workspace.ResetImageView();
        }
        else
        {
            vm.Workspace.ZoomLevel = 2.0;
        }

        e.Handled = true;
    }
}
