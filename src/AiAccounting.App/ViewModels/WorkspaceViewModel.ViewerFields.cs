/*
 * Holds the observable state for the receipt viewer: the preview's zoom, rotation and pan, the
 * annotation tool settings and badges, the highlighted extracted-field box, the current receipt
 * with its preview bitmap and navigation flags, and the batch extraction counters. Each
 * [ObservableProperty] field generates a public property that raises change notifications. The
 * initial values decide what appears before any receipt loads: 100% zoom, "Orange" annotations
 * with annotations shown, and placeholder labels. Nothing here keeps related fields consistent
 * with each other.
 */
using System;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AiAccounting.Core.Domain;
using AiAccounting.Core.Ingestion;
using AiAccounting.Core.Extraction;
using AiAccounting.Core.Accounting;
using AiAccounting.App.Services;
using AiAccounting.Data.Repositories;

namespace AiAccounting.App.ViewModels;

public partial class WorkspaceViewModel : ViewModelBase
{
    /// <summary>
    /// 1.0 is the scale that matches the "100%" default of ZoomPercentBadge. The two are stored
    /// separately, so changing one does not update the other here.
    /// </summary>
    [ObservableProperty]
    private double _zoomLevel = 1.0;

    [ObservableProperty]
    private string _zoomPercentBadge = "100%";

    /// <summary>
    /// An int that starts at 0, meaning no rotation.
    /// </summary>
    [ObservableProperty]
    private int _rotationAngle;

    [ObservableProperty]
    private double _panOffsetX;

    [ObservableProperty]
    private double _panOffsetY;

    [ObservableProperty]
    private double _imagePixelWidth;

    [ObservableProperty]
    private double _imagePixelHeight;

    /// <summary>
    /// Starts empty, which means no annotation tool is selected when the viewer loads.
    /// </summary>
    [ObservableProperty]
    private string _activeAnnotationTool = string.Empty;

    [ObservableProperty]
    private string _activeAnnotationColor = "Orange";

    [ObservableProperty]
    private string _annotationNoteText = string.Empty;

    [ObservableProperty]
    private bool _showAnnotations = true;

    [ObservableProperty]
    private bool _isTextToolSelected;

    [ObservableProperty]
    private string _annotationCountBadge = "无批注";

    [ObservableProperty]
    private string _activeToolHintText = "点击「批注」工具后,用鼠标拖拽在原始凭证上划线 / 圈选并添加批注。";

    [ObservableProperty]
    private string _highlightedFieldBanner = string.Empty;

    /// <summary>
    /// Null means no extracted field's region is highlighted on the preview.
    /// </summary>
    [ObservableProperty]
    private BoundingBoxRect? _highlightedBoundingBox;

    [ObservableProperty]
    private Receipt? _selectedReceipt;

    /// <summary>
    /// HasPreviewImage is a separate flag, not derived from this bitmap, so both must be set
    /// together.
    /// </summary>
    [ObservableProperty]
    private Bitmap? _previewBitmap;

    [ObservableProperty]
    private bool _hasPreviewImage;

    [ObservableProperty]
    private bool _isProcessingReceipt;

    [ObservableProperty]
    private string _receiptPositionLabel = "未加载任何单据";

    [ObservableProperty]
    private string _currentReceiptFileNameLabel = "当前单据：未加载";

    [ObservableProperty]
    private string _currentReceiptStatusBadge = "待查看";

    [ObservableProperty]
    private bool _canGoPreviousReceipt;

    [ObservableProperty]
    private bool _canGoNextReceipt;

    // ─── Batch Extraction Progress ────────────────────────────────
    [ObservableProperty]
    private bool _isBatchRunning;

    [ObservableProperty]
    private bool _hasBatchSummary;

    [ObservableProperty]
    private int _batchTotalCount;

    [ObservableProperty]
    private int _batchCompletedCount;

    [ObservableProperty]
    private int _batchSuccessCount;

    [ObservableProperty]
    private int _batchFailedCount;

    /// <summary>
    /// Stored independently of the counts above and not computed from them here; for example, 3 of
    /// 12 completed would correspond to 25.
    /// </summary>
    [ObservableProperty]
    private double _batchProgressPercent;
}
