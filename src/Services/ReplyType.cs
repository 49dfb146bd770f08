/*
 * Distinguishes reply content kinds: text, image or voice.
 */
namespace MelreRix.Services
{
    public enum ReplyType
    {
        Text,
        Image,
        Voice
    }
}
