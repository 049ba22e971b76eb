/*
 * Stores one drawing or text note on a receipt image in image pixel coordinates, with a free list
 * of points alongside its box.
 */
using System;
using System.Collections.Generic;

namespace AiAccounting.Core.Domain
{
    /// <summary>
    /// 原本画像上の注釈 1 件 (TEXT / CIRCLE / RECT / PEN)。座標は画像ピクセル。
    /// </summary>
    public class ReceiptAnnotationItem
    {
        public Guid ReceiptId { get; set; }
        /// <summary>
        /// Defaults to local time at creation, not UTC.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public string ToolType { get; set; } = "RECT";
        public string ColorHex { get; set; } = "#EF4444";
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public string Text { get; set; } = string.Empty;
        public List<AnnotationPointDto> Points { get; set; } = new();
    }

    public class AnnotationPointDto
    {
        public double X { get; set; }
        public double Y { get; set; }
    }
}
