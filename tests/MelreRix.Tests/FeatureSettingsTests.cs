using MelreRix.Services;
using Xunit;

namespace MelreRix.Tests
{
    public class FeatureSettingsTests
    {
        // FeatureSettingWindow reads and writes each field through typeof(AppConfig).GetProperty(Prop)
        // and silently skips a name it cannot find, so a wrong name or type loses the setting unseen.
        [Fact]
        public void EveryField_BindsToAWritableConfigPropertyOfItsKind()
        {
            var numbers = new[] { typeof(int), typeof(long), typeof(float), typeof(double) };
            var defaults = new AppConfig();
            var bad = new List<string>();
            foreach (var (key, def) in FeatureSettings.Registry)
                foreach (var f in def.Fields)
                {
                    if (f.Type == SettingFieldType.Button)
                    {
                        if (f.TestAction == null) bad.Add($"{key}: button '{f.Label}' does nothing");
                        continue;
                    }
                    var p = typeof(AppConfig).GetProperty(f.Prop);
                    if (p == null || !p.CanRead || !p.CanWrite) { bad.Add($"{key}.{f.Prop}: no such property"); continue; }
                    var t = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                    var values = (f.Options ?? Array.Empty<string>()).Select(o => o.Split('|').Last().Trim()).ToList();
                    var fits = f.Type switch
                    {
                        SettingFieldType.Check => t == typeof(bool),
                        SettingFieldType.Int or SettingFieldType.Long or SettingFieldType.Float or SettingFieldType.Slider => numbers.Contains(t),
                        // An int combo stores int.Parse of the chosen option; any other combo stores the text.
                        SettingFieldType.Combo => t == typeof(string) || (t == typeof(int) && values.All(v => int.TryParse(v, out _))),
                        SettingFieldType.WenYiWenQuestions or SettingFieldType.JoinQuizQuestions or SettingFieldType.EssenceGroupKeywords
                            or SettingFieldType.HourlyChimeTexts or SettingFieldType.TimerMessages => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>),
                        _ => t == typeof(string),
                    };
                    if (!fits) bad.Add($"{key}.{f.Prop}: {f.Type} on {t.Name}");
                    // A stored value outside the options shows the first option, and saving then overwrites it.
                    else if (f.Type == SettingFieldType.Combo && values.Count > 0 && !values.Contains(p.GetValue(defaults)?.ToString() ?? ""))
                        bad.Add($"{key}.{f.Prop}: default '{p.GetValue(defaults)}' is not an option");
                }
            Assert.Empty(bad);
        }
    }
}
