namespace Dratetra.Core.Ocr
{
    /// <summary>
    /// OCR 排版类型：办公文件 / 政府文件。
    /// </summary>
    public enum OcrDocumentLayout
    {
        /// <summary>
        /// Layout the OCR output is formatted for.
        /// </summary>
        Office,
        Government,
    }
}
