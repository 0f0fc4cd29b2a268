/*
 * Writes small frame-time CSV captures into the scratch folder and checks the exact text from
 * Benchmark.Analyze and Benchmark.Compare, with dot thousands and comma decimals. It also checks
 * the messages of the FormatException raised for captures that cannot be measured.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ElveLia.Tests
{
    public class BenchmarkTests : Scratch
    {
        // Linhas do PresentMon; {0} = i % 2, {1} = índice da linha.
        string Capture(string name, string header, int rows, Func<int, string> row)
        {
            var file = Path.Combine(Root, name + ".csv");
            // Each file starts with a byte-order mark before the header, and parsing still has to
            // succeed.
            File.WriteAllLines(file, new[] { "\uFEFF" + header }.Concat(Enumerable.Range(0, rows).Select(row)));
            return file;
        }

        const string Header = "Application,ProcessID,SwapChainAddress,MsBetweenPresents,Dropped";

        // 1000 frames: 985 de 10 ms, 5 de 20 ms e 10 de 40 ms, nome com vírgula entre aspas, uma linha inválida e uma vazia.
        string Uneven()
        {
            // Row 0 holds NA and row 1 is empty, which leaves 1000 valid frames: rows 2–986 at 10
            // ms, 987–991 at 20.0 ms and 992–1001 written as 4e1, that is 40 ms.
            return Capture("uneven", Header, 1002, i => i == 0 ? "\"Jogo, O\",7,0x1,NA,0" : i == 1 ? ""
                : "\"Jogo, O\",7,0x1," + (i < 987 ? "10" : i < 992 ? "20.0" : "4e1") + ",0");
        }

        [Fact]
        public void AnalyzeReportsFramePacingOfOneCapture()
        {
            // 9850 + 100 + 400 = 10350 ms over 1000 frames is 10.35 ms, about 96.6 FPS. The 10
            // slowest frames are 40 ms, so the 1% low is 25 FPS, and the 990th sorted frame is 20
            // ms, which is the p99.
            Assert.Equal("1.000 frames · 96,6 FPS médios · 25,0 FPS (1% low) · 20,00 ms p99", Benchmark.Analyze(Uneven()));
        }

        [Fact]
        public void CompareShowsBothCapturesAndTheVariation()
        {
            var steady = Capture("steady", Header, 1000, i => "Jogo,7,0x1,10,0");
            var text = Benchmark.Compare(Uneven(), steady);
            Assert.StartsWith("SEM BOOST\n1.000 frames · 96,6 FPS médios", text);
            Assert.Contains("COM BOOST\n1.000 frames · 100,0 FPS médios · 100,0 FPS (1% low) · 10,00 ms p99", text);
            // Against the steady 10 ms capture: 100 / 96.6 gives +3.5%, the 1% low going from 25
            // to 100 gives +300%, and p99 going from 20 to 10 ms gives -50%.
            Assert.Contains("Variação de FPS médio: +3,5%\nVariação de 1% low: +300,0%\nVariação de p99: -50,0% (menor é melhor)", text);
        }

        [Fact]
        public void RefusesCapturesThatCannotBeMeasured()
        {
            Action<string, string> refused = (file, message) => Assert.Equal(message, Assert.Throws<FormatException>(() => Benchmark.Analyze(file)).Message);
            refused(Capture("few", Header, 119, i => "Jogo,7,0x1,10,0"), "A captura precisa de pelo menos 120 frames válidos.");
            // ProcessID alternates between 7 and 8, so the capture mixes two processes.
            refused(Capture("mixed", Header, 200, i => "Jogo," + (7 + i % 2) + ",0x1,10,0"),
                "A captura mistura processos ou swap chains. Exporte apenas o jogo e a swap chain principal para uma comparação válida.");
            refused(Capture("none", "Application,ProcessID,DisplayedTime", 200, i => "Jogo,7,10"),
                "CSV do PresentMon esperado: coluna MsBetweenPresents ou FrameTime, em milissegundos. FPS de exibição e frames apresentados são métricas diferentes.");
            // Every fifth row is 0 ms, which is 40 of 200 rows or 20%, above the 10% limit, so a
            // zero frame time counts as invalid.
            refused(Capture("invalid", Header, 200, i => "Jogo,7,0x1," + (i % 5 == 0 ? "0" : "10") + ",0"),
                "Mais de 10% das linhas estão inválidas. Verifique o formato da captura.");
            // Compare refuses two captures whose frame times come from different columns.
            var frameTime = Capture("frametime", "Application,ProcessID,FrameTime", 200, i => "Jogo,7,10");
            Assert.Equal("Use a mesma versão e métrica do PresentMon nas duas capturas.",
                Assert.Throws<FormatException>(() => Benchmark.Compare(Uneven(), frameTime)).Message);
        }
    }
}
