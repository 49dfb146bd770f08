/*
 * Names the two waiting steps of a meme-caption exchange.
 */
using System.Collections.Concurrent;

namespace MelreRix.Services
{
    public enum MemeCaptionStage
    {
        WaitingImage,
        WaitingText
    }
}
