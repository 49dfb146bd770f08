/*
 * One chat turn; VideoFramePaths has no initializer and stays null unless set, unlike ImagePaths.
 */
namespace MelreRix.Services;

public class ChatMessage
{
    public string Role { get; set; } = "";
    public string Content { get; set; } = "";
    public List<string> ImagePaths { get; set; } = new();
    public List<string> VideoFramePaths { get; set; }
    public string VideoPath { get; set; } = "";
    public DateTime Time { get; set; }
}
