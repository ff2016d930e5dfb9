/*
 * Holds one file or folder entry with its preview state and item counts, and turns those values
 * into Portuguese display strings for size, counts, main-file status and age of the last change.
 */
namespace SelnoBex.Models;

public sealed class MtpEntry
{
    public string Name { get; set; } = "";
    public string MissionId { get; set; } = "";
    public string RelativePath { get; set; } = "";
    public string Type { get; set; } = "";
    public long Size { get; set; }
    public string Details { get; set; } = "";
    public DateTime? Modified { get; set; }
    public bool IsFolder { get; set; }
    public string PreviewRelativePath { get; set; } = "";
    public string PreviewPath { get; set; } = "";
    public bool HasPreview { get; set; }
    public bool HasPreviewImage { get; set; }
    public string PreviewStatus { get; set; } = "";
    public bool MainFilePresent { get; set; }
    public int ItemCount { get; set; }
    public int ImageCount { get; set; }
    public string ItemCountText => $"{ItemCount} itens";
    public string ImageCountText => $"{ImageCount} imagens";
    public string MainFileText => MainFilePresent ? "Arquivo principal OK" : "Arquivo principal não localizado";
    /// <summary>
    /// Folders show no size; files use 1024-based units, so 1536 bytes gives 1536 / 1024.0 = 1.5,
    /// shown as "1.5 KB", while gigabytes keep two decimals.
    /// </summary>
    public string SizeText =>
        IsFolder ? "" :
        Size < 1024 ? $"{Size} B" :
        Size < 1024 * 1024 ? $"{Size / 1024.0:0.0} KB" :
        Size < 1024 * 1024 * 1024 ? $"{Size / 1024.0 / 1024.0:0.0} MB" :
        $"{Size / 1024.0 / 1024.0 / 1024.0:0.00} GB";
    public string ModifiedText
    {
        get
        {
            // A year of 1901 or earlier counts as no date, the same as a missing one.
            if (!Modified.HasValue || Modified.Value.Year <= 1901) return "Atualização DJI Fly não informada";

            // Compares against local time; a future date gives a negative difference and so reads
            // as "Atualizado agora".
            var diff = DateTime.Now - Modified.Value;
            if (diff.TotalMinutes < 2) return "Atualizado agora";
            if (diff.TotalMinutes < 60) return $"Atualizado há {Math.Floor(diff.TotalMinutes):0} minuto(s)";
            // Values are floored, so 90 minutes ago gives 1.5 hours and shows "1 hora(s)".
            if (diff.TotalHours < 24) return $"Atualizado há {Math.Floor(diff.TotalHours):0} hora(s)";
            return $"Atualizado em {Modified.Value:dd/MM/yyyy HH:mm}";
        }
    }
}
