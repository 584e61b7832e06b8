/*
 * Wraps a BepInEx config entry so that a server value, once set, overrides the local one for reads
 * and blocks local writes, Reset included. Accepts requires type T, a finite float when T is
 * float, and a pass from the entry's acceptable-value rule if it has one.
 */
namespace Mivolor;
using BepInEx.Configuration;

internal sealed class CounterOption<T> : ICounterOption where T : struct
{
    private readonly ConfigEntry<T> local;
    private T? serverValue;

    private CounterOption(ConfigEntry<T> local)
    {
        this.local = local;
    }

    public T Value
    {
        get => serverValue ?? local.Value;
        set { if (serverValue == null) local.Value = value; }
    }

    public ConfigDescription Description => local.Description;
    public object DefaultValue => local.DefaultValue;
    public object LocalValue => local.Value;

    public bool Accepts(object value) => value is T
        && !(value is float number && (float.IsNaN(number) || float.IsInfinity(number)))
        && Description.AcceptableValues?.IsValid(value) != false;

    public void Reset() => Value = (T)local.DefaultValue!;

    public void SetServerValue(object value) => serverValue = (T?)value;
    public static implicit operator CounterOption<T>(ConfigEntry<T> entry) => new(entry);
}

internal interface ICounterOption
{
    object LocalValue { get; }
    bool Accepts(object value);
    void Reset();
    void SetServerValue(object value);
}
