/*
 * Reads a frame-timing CSV export and reduces it to summary metrics. Csv splits lines; Read
 * validates the capture and computes mean FPS, 99th-percentile frame time and 1% low FPS; Compare
 * runs Read on two captures and reports percentage changes. Output text is formatted with the
 * pt-BR culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ElveLia
{
    /// <summary>
    /// Filled by Read; Source names the column the frame times came from.
    /// </summary>
    public sealed class FrameMetrics
    {
        public int Count;
        public double MeanFps;
        public double P99Ms;
        public double OnePercentLow;
        public string Source;
        public override string ToString()
        {
            return String.Format(CultureInfo.GetCultureInfo("pt-BR"),
                "{0:N0} frames · {1:N1} FPS médios · {2:N1} FPS (1% low) · {3:N2} ms p99",
                Count, MeanFps, OnePercentLow, P99Ms);
        }
    }

    public static class Benchmark
    {
        /// <summary>
        /// Splits on commas outside quotes, and a doubled quote inside quotes becomes one literal
        /// quote; e.g. a,"b,""c""" gives a and b,"c". An unclosed quote throws, and an empty line
        /// gives one empty cell.
        /// </summary>
        public static string[] Csv(string line)
        {
            var cells = new List<string>();
            var cell = new System.Text.StringBuilder();
            bool quoted = false;

            for (int i = 0; i < line.Length; i++)
            {
                char ch = line[i];
                if (ch == '"')
                {
                    if (quoted && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        cell.Append(ch);
                        i++;
                    }
                    else quoted = !quoted;
                }
                else if (ch == ',' && !quoted)
                {
                    cells.Add(cell.ToString());
                    cell.Length = 0;
                }
                else cell.Append(ch);
            }
            if (quoted) throw new FormatException("CSV contém aspas incompletas.");
            cells.Add(cell.ToString());
            return cells.ToArray();
        }

        public static FrameMetrics Read(string path)
        {
            // The size cap is checked before opening, so oversized files fail without being read.
            if (new FileInfo(path).Length > 256L * 1024L * 1024L) throw new InvalidOperationException("A captura deve ter até 256 MB. Use uma captura de 30 a 60 segundos.");
            var times = new List<double>();
            var streams = new HashSet<string>();
            string source = null;

            using (var reader = new StreamReader(path))
            {
                string header = reader.ReadLine();
                if (header == null) throw new FormatException("Arquivo vazio.");
                // Removes a leading byte-order mark so the first header name can match.
                string[] headers = Csv(header.TrimStart('\uFEFF'));
                // The between-presents column wins when both columns exist; Compare rejects pairs
                // whose sources differ.
                int col = Array.FindIndex(headers, h => h.Trim().Equals("MsBetweenPresents", StringComparison.OrdinalIgnoreCase));
                if (col >= 0) source = "MsBetweenPresents";
                else
                {
                    col = Array.FindIndex(headers, h => h.Trim().Equals("FrameTime", StringComparison.OrdinalIgnoreCase));
                    source = "FrameTime";
                }
                if (col < 0) throw new FormatException("CSV do PresentMon esperado: coluna MsBetweenPresents ou FrameTime, em milissegundos. FPS de exibição e frames apresentados são métricas diferentes.");
                int process = Array.FindIndex(headers, h => h.Trim().Equals("ProcessID", StringComparison.OrdinalIgnoreCase));
                int swapChain = Array.FindIndex(headers, h => h.Trim().Equals("SwapChainAddress", StringComparison.OrdinalIgnoreCase));
                string line;
                int rejected = 0;
                while ((line = reader.ReadLine()) != null)
                {
                    if (String.IsNullOrWhiteSpace(line)) continue;
                    string[] cells = Csv(line);
                    double value;
                    // A row is rejected when the column is missing, fails invariant parsing, or is
                    // not a finite positive number.
                    if (col >= cells.Length || !double.TryParse(cells[col], NumberStyles.Float, CultureInfo.InvariantCulture, out value) || double.IsNaN(value) || double.IsInfinity(value) || value <= 0) { rejected++; continue; }
                    // Collects each distinct process and swap-chain pair, so frames from more than
                    // one target are caught after the loop.
                    if (process >= 0 && process < cells.Length) streams.Add(cells[process] + (swapChain >= 0 && swapChain < cells.Length ? "/" + cells[swapChain] : ""));
                    times.Add(value);
                    if (times.Count > 3000000) throw new FormatException("Captura muito longa. Use até 3 milhões de frames.");
                }
                if (streams.Count > 1) throw new FormatException("A captura mistura processos ou swap chains. Exporte apenas o jogo e a swap chain principal para uma comparação válida.");
                if (times.Count < 120) throw new FormatException("A captura precisa de pelo menos 120 frames válidos.");
                // Uses integer division: with 1000 valid frames, 100 rejected rows pass and 101
                // throw.
                if (rejected > times.Count / 10) throw new FormatException("Mais de 10% das linhas estão inválidas. Verifique o formato da captura.");
            }

            // Mean FPS is total frames over total time: frames of 10, 10 and 40 ms take 60 ms and
            // give 50 FPS, not the 75 that averaging per-frame FPS would give.
            double milliseconds = times.Sum();
            times.Sort();
            // The worst 1% is at least one frame; with 120 frames it is ceil(1.2) = 2, and the 1%
            // low is 1000 over the mean of the two longest times.
            int threshold = Math.Max(1, (int)Math.Ceiling(times.Count * 0.01));
            // Uses the nearest rank: 120 frames gives ceil(118.8) - 1 = 118, which is the 119th
            // smallest time.
            int p99Index = (int)Math.Ceiling(times.Count * 0.99) - 1;
            double worst = times.Skip(times.Count - threshold).Average();
            return new FrameMetrics
            {
                Count = times.Count,
                MeanFps = 1000.0 * times.Count / milliseconds,
                P99Ms = times[p99Index],
                OnePercentLow = 1000.0 / worst,
                Source = source
            };
        }

        public static string Analyze(string path)
        {
            return Read(path).ToString();
        }

        /// <summary>
        /// Each change is (after / before - 1) * 100, e.g. 60 to 66 FPS gives +10.0; for p99, a
        /// negative change means shorter frame times.
        /// </summary>
        public static string Compare(string before, string after)
        {
            var b = Read(before);
            var a = Read(after);
            if (b.Source != a.Source) throw new FormatException("Use a mesma versão e métrica do PresentMon nas duas capturas.");
            return "SEM BOOST\n" + b + "\n\nCOM BOOST\n" + a + "\n\n" + String.Format(CultureInfo.GetCultureInfo("pt-BR"), "Variação de FPS médio: {0:+0.0;-0.0;0.0}%\nVariação de 1% low: {1:+0.0;-0.0;0.0}%\nVariação de p99: {2:+0.0;-0.0;0.0}% (menor é melhor)", (a.MeanFps / b.MeanFps - 1) * 100, (a.OnePercentLow / b.OnePercentLow - 1) * 100, (a.P99Ms / b.P99Ms - 1) * 100) + "\n\nCompare a mesma cena, duração e configurações. Faça 3 pares de capturas; uma comparação isolada não comprova ganho causado pelo booster. Métricas calculadas pelo intervalo entre frames apresentados; não é um contador ao vivo.";
        }
    }
}
