/*
 * Shows a FeatureResult's message in a modal OK dialog, using a warning icon and failure caption
 * for Failed status and an information icon otherwise.
 */
using System.Windows.Forms;
using Dratetra.Core.Common;

namespace SelneZo
{
    internal static class ReceiptDialog
    {
        public static void Show(FeatureResult result)
        {
            var icon = result.Status == FeatureStatus.Failed ? MessageBoxIcon.Warning : MessageBoxIcon.Information;
            string caption = result.Status == FeatureStatus.Failed ? "处理失败" : "无忧办公";
            MessageBox.Show(
                result.Message,
                caption,
                MessageBoxButtons.OK,
                icon);
        }
    }
}
