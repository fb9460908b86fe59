/*
 * Writes a best-effort diagnostic log for an OCR failure into a logs folder under the user's local
 * application data. The log records the time, OS, runtime version and base directory, then every
 * exception in the inner-exception chain with its stack trace. It also lists the names and
 * locations of a fixed set of loaded assemblies, and each constructor of the loaded ONNX Runtime
 * DenseTensor<float> with the assembly and path of every parameter type. Any error while gathering
 * or writing is swallowed, so Write never throws.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Dratetra.OCR
{
    internal static class OcrDiagnostics
    {
        public static void Write(Exception ex)
        {
            try
            {
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "DratetraOffice",
                    "logs");
                // Creates the logs folder when it is missing and leaves an existing one as it is.
                Directory.CreateDirectory(dir);

                // File names come from local time with one-second resolution, and WriteAllText
                // replaces an existing file of the same name.
                string fileName = "ocr-failure-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".log";
                string path = Path.Combine(dir, fileName);

                var sb = new StringBuilder();
                sb.AppendLine("time: " + DateTime.Now.ToString("o", CultureInfo.InvariantCulture));
                sb.AppendLine("os: " + Environment.OSVersion?.ToString());
                sb.AppendLine("clr: " + Environment.Version?.ToString());
                sb.AppendLine("base: " + AppDomain.CurrentDomain.BaseDirectory);

                Exception current = ex;
                while (current != null)
                {
                    // The loop walks InnerException from outer to inner; a missing stack trace is
                    // written as a placeholder.
                    sb.AppendLine("ex: " + current.GetType().FullName + ": " + current.Message);
                    sb.AppendLine(current.StackTrace ?? "<no stack>");
                    current = current.InnerException;
                }

                sb.AppendLine("--- assemblies ---");
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    AssemblyName name = asm.GetName();
                    // Only assemblies on this list are written. Dynamic ones have no file location
                    // and are marked as such instead.
                    if (name.Name != "System.Memory"
                        && name.Name != "System.Buffers"
                        && name.Name != "System.Numerics.Vectors"
                        && name.Name != "System.Runtime.CompilerServices.Unsafe"
                        && name.Name != "Microsoft.ML.OnnxRuntime"
                        && name.Name != "Dratetra.Core"
                        && name.Name != "Dratetra.OCR")
                    {
                        continue;
                    }

                    sb.AppendLine(name.FullName + " loc=" + (asm.IsDynamic ? "<dynamic>" : asm.Location));
                }

                sb.AppendLine("--- ORT tensor ctors ---");
                Assembly ort = FindLoaded("Microsoft.ML.OnnxRuntime");
                Type tensorType = ort?.GetType("Microsoft.ML.OnnxRuntime.Tensors.DenseTensor`1");
                // This section is skipped when the runtime assembly is not loaded or has no
                // DenseTensor`1 type. The generic is closed over float so that its constructors
                // can be enumerated.
                if (tensorType != null)
                {
                    Type closed = tensorType.MakeGenericType(typeof(float));
                    foreach (ConstructorInfo ctor in closed.GetConstructors(
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    {
                        // Each line gives the constructor's visibility and every parameter's full
                        // type name with its defining assembly and file location, which shows the
                        // assembly copy each type was loaded from.
                        sb.Append("ctor ")
                            .Append(ctor.IsPublic ? "public " : "nonpublic ")
                            .Append('(');

                        ParameterInfo[] pars = ctor.GetParameters();
                        for (int i = 0; i < pars.Length; i++)
                        {
                            if (i > 0) sb.Append(", ");
                            Type pt = pars[i].ParameterType;
                            sb.Append(pt.FullName)
                                .Append(" [")
                                .Append(pt.Assembly.GetName().FullName)
                                .Append(" loc=")
                                .Append(pt.Assembly.IsDynamic ? "<dynamic>" : pt.Assembly.Location)
                                .Append(']');
                        }

                        sb.AppendLine(")");
                    }
                }

                File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Returns the first loaded assembly whose simple name matches case-insensitively, or null;
        /// this method loads nothing itself.
        /// </summary>
        private static Assembly FindLoaded(string simpleName)
        {
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (string.Equals(asm.GetName().Name, simpleName, StringComparison.OrdinalIgnoreCase))
                {
                    return asm;
                }
            }

            return null;
        }
    }
}
