namespace QuataTo.UI.ViewModels
{
    /// <summary>Одна ячейка статистики: лейбл, значение и суффикс.</summary>
    public record VerifyStat(string Label, string Value, string Suffix = "");

    /// <summary>Строка расхождения (пропавший или изменённый файл).</summary>
    public record VerifyDiffRow(string Path, string KindText, bool IsMissing);
}
