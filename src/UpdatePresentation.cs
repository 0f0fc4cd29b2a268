/*
 * Turns update status codes into fixed Portuguese titles and formats download progress as
 * megabytes plus a clamped percentage.
 */
using System;
using System.Globalization;

namespace ElveLia {
    internal static class UpdatePresentation {
        internal static string Title(string status, string version) {
            if (status == "checking") return "Buscando atualizações…";
            if (status == "available") return "elveLia " + (version ?? "") + " está disponível.";
            if (status == "downloading") return "Baixando sua atualização…";
            if (status == "downloaded") return "Pronto para atualizar.";
            if (status == "up-to-date") return "Você está em dia.";
            if (status == "error") return "Não foi possível atualizar.";
            if (status == "cancelled") return "Atualização interrompida.";
            if (status == "unsupported") return "Instale pelo site para atualizar.";
            if (status == "preview") return "Prévia de atualizações.";
            // Any unmatched status, including null, falls back to this general prompt.
            return "Mantenha seu elveLia em dia.";
        }
        internal static string Transfer(UpdateState state) {
            // A missing state or a non-positive total size shows a preparing message instead of
            // figures.
            if (state == null || state.TotalBytes <= 0) return "Preparando os arquivos…";
            // Bytes are divided by 2^20, so 5242880 of 10485760 shows "5,0 de 10,0 MB · 50%" under
            // pt-BR. The percent comes from ProgressPercent and is clamped to 0–100.
            return String.Format(CultureInfo.CurrentCulture, "{0:0.0} de {1:0.0} MB  ·  {2}%", state.BytesReceived / 1048576.0, state.TotalBytes / 1048576.0, Math.Max(0, Math.Min(100, state.ProgressPercent)));
        }
    }
}
