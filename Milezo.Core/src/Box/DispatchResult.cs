using System.Collections;

namespace Milezo.Core.Box;

/// <summary>
/// Сборка выхода отработки: строки выхода с незакрытым фрагментом и взвод штатного сброса.
/// </summary>
public sealed class DispatchResult : IEnumerable<string>
{
    /// <summary>
    /// The enumerator yields only closed lines; a pending TrailingFragment is not included.
    /// </summary>
    public List<string> Lines { get; } = new();

    /// <summary>
    /// Незакрытый фрагмент без хвостового перевода строки; следующий <see cref="WriteLine"/>
    /// приклеивает его к началу строки. Пока фрагмента нет — <c>null</c>.
    /// </summary>
    public string? TrailingFragment { get; set; }

    /// <summary>Вывод без перевода строки: фрагмент дописывается к уже набранному.</summary>
    public void Write(string fragment) => TrailingFragment += fragment;

    /// <summary>Вывод с переводом строки: закрывает строку началом фрагмента.</summary>
    public void WriteLine(string line)
    {
        // An unfinished fragment becomes the prefix: Write("A=") then WriteLine("5") yields the
        // line "A=5".
        Lines.Add(TrailingFragment + line);
        TrailingFragment = null;
    }

    /// <summary>Взвод штатного сброса; взводится <see cref="ClearOutput"/>.</summary>
    public bool ResetOutput { get; set; }

    /// <summary>Сброс буфера ответа со взводом штатного сброса.</summary>
    public void ClearOutput()
    {
        // Clearing also drops the pending fragment, so text written before the reset cannot leak
        // into the next line.
        Lines.Clear();
        TrailingFragment = null;
        ResetOutput = true;
    }

    public IEnumerator<string> GetEnumerator() => Lines.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
