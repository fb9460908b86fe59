/*
 * Computes pixel positions for a fixed-width prompt dialog, stacking the label, input, optional
 * error line and buttons from top to bottom.
 */
namespace Dratetra.Core.Common
{
    public static class PromptLayout
    {
        public const int DialogWidth = 384, Left = 16, ContentWidth = 352;
        public const int LabelTop = 16, MinLabelHeight = 20, InputHeight = 24, ErrorHeight = 20, ButtonHeight = 26;
        public static Metrics Compute(int textHeightPx, bool hasValidation)
        {
            // Example: textHeightPx 12 gives label 20, input 40, error 68, buttons 102 and client
            // height 136 with validation. Without validation the buttons sit at 74 (client 108)
            // and the error slot is skipped.
            int label = textHeightPx > MinLabelHeight ? textHeightPx : MinLabelHeight;
            int input = LabelTop + label + 4;
            int error = input + InputHeight + 4;
            int button = hasValidation ? error + ErrorHeight + 14 : input + InputHeight + 10;
            return new Metrics(label, input, error, button, button + ButtonHeight + 8);
        }
        public readonly struct Metrics
        {
            public Metrics(int labelHeight, int inputTop, int errorTop, int buttonTop, int clientHeight) { LabelHeight = labelHeight; InputTop = inputTop; ErrorTop = errorTop; ButtonTop = buttonTop; ClientHeight = clientHeight; }
            public int LabelHeight { get; }
            public int InputTop { get; }
            public int ErrorTop { get; }
            public int ButtonTop { get; }
            public int ClientHeight { get; }
        }
    }
}
