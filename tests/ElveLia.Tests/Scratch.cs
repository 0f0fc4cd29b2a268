/*
 * Each instance gets a new, uniquely named temp root, and Dir creates or reuses a subfolder under
 * it.
 */
using System;
using System.IO;

namespace ElveLia.Tests
{
    // Pasta temporária de um teste, apagada no Dispose.
    public class Scratch : IDisposable
    {
        protected readonly string Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "elvelia-" + Guid.NewGuid().ToString("N"))).FullName;

        protected string Dir(string name) { return Directory.CreateDirectory(Path.Combine(Root, name)).FullName; }

        /// <summary>
        /// If deleting fails with IOException, the folder is left behind instead of failing the
        /// test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
    }
}
