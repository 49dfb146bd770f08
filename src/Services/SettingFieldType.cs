/*
 * Lists the kinds of settings fields, from plain input types to specialised list editors and a
 * button.
 */
using System.Windows.Controls;

namespace MelreRix.Services
{
    public enum SettingFieldType
    {
        Text,
        Multiline,
        Password,
        Int,
        Long,
        Float,
        Check,
        Combo,
        Slider,
        Folder,
        File,
        WenYiWenQuestions,
        JoinQuizQuestions,
        EssenceGroupKeywords,
        HourlyChimeTexts,
        TimerMessages,
        Button
    }
}
