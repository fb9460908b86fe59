// Example caller of the two libraries: Core (amount in Chinese capitals, native place of an ID
// number) and OCR (text lines with .txt/.docx export, table layout).
using System;
using System.IO;
using System.Text;
using Dratetra.Core.Common;
using Dratetra.Core.Engines;
using Dratetra.OCR;

internal static class Program
{
    private static int Main(string[] args)
    {
        // Sets UTF-8 without a byte-order mark, so the Chinese results are written as UTF-8 and no
        // BOM bytes start the output.
        Console.OutputEncoding = new UTF8Encoding(false);
        // Exit codes are 2 for wrong usage or an unknown command, 1 for a bad number or a
        // DratetraException, and 0 on success.
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: Dratetra.Example amount <number> | native <ID number> | ocr <image> | table <image>");
            return 2;
        }

        try
        {
            switch (args[0])
            {
                case "amount":
                    // Invariant culture with NumberStyles.Number accepts a sign, thousands
                    // separators and a decimal point, so "1,234.50" parses as 1234.50 under any
                    // system locale.
                    if (!decimal.TryParse(args[1], System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal amount))
                    {
                        Console.Error.WriteLine("not a number: " + args[1]);
                        return 1;
                    }

                    Console.WriteLine(new AmountCnEngine().ToCn(amount));
                    return 0;
                case "native":
                    var place = NativePlaceEngine.Extract(args[1]);
                    Console.WriteLine(place.Province + " " + place.City);
                    return 0;
                case "ocr":
                    OcrTextResult text = OcrEngine.Recognize(args[1]);
                    text.Lines.ForEach(Console.WriteLine);
                    // AverageScore is nullable, and "-" is printed when it has no value.
                    Console.WriteLine("average score: " + (text.AverageScore.HasValue ? text.AverageScore.Value.ToString("0.000") : "-") + ", " + text.ElapsedMs + " ms");
                    Console.WriteLine("txt:  " + OcrTextFileWriter.Save(text.Lines, args[1]));
                    Console.WriteLine("docx: " + OcrDocxWriter.Save(OcrDocxWriter.BuildParagraphs(text.Lines), args[1]));
                    return 0;
                case "table":
                    OcrTableLayout layout = OcrEngine.RecognizeTableLayout(args[1]);
                    // Cells is rows by columns, so dimension 0 is the row count and dimension 1
                    // the column count.
                    Console.WriteLine(layout.Cells.GetLength(0) + " rows x " + layout.Cells.GetLength(1) + " columns, " + layout.Merges.Length + " merges");
                    for (int r = 0; r < layout.Cells.GetLength(0); r++)
                    {
                        var row = new StringBuilder();
                        for (int c = 0; c < layout.Cells.GetLength(1); c++)
                        {
                            // Prints each row as "| a | b |": a leading bar before the first cell,
                            // separators between cells, and a closing bar after the loop.
                            row.Append(c == 0 ? "| " : " | ").Append(layout.Cells[r, c]);
                        }

                        Console.WriteLine(row.Append(" |"));
                    }

                    Console.WriteLine("docx: " + OcrDocxWriter.Save(OcrDocxWriter.BuildTable(layout), args[1]));
                    return 0;
            }
        }
        catch (DratetraException ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }

        // Reached only when no case matched, since every case returns.
        Console.Error.WriteLine("unknown command: " + args[0]);
        return 2;
    }
}
