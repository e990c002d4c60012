namespace PhotoStudio.Services.Rendering;

/// <summary>
/// One adjustment as the batch-adjust dialog edits it: its title, slider range and value, read from
/// and written to the edit state the owner names.
/// </summary>
public sealed class AdjustmentSetting(string name, double minimum, double maximum, double step, Func<double> getValue, Action<double> setValue)
{
    public string Name { get; } = name;
    public double Minimum { get; } = minimum;
    public double Maximum { get; } = maximum;
    public double Step { get; } = step;
    public double Value => getValue();

    public void SetValue(int value) => setValue(value);
}
