// Stands in for MAUI's Email (IEmail) on Android: records each message in StandIns.SentEmails
// and prints it as "(email to <to>: <subject> [<attachments>])", as the phone's mail app would show it.
using Microsoft.Maui.ApplicationModel.Communication;

namespace Platform;

class StandInEmail : IEmail
{
  public bool IsComposeSupported => true;

  public Task ComposeAsync(EmailMessage message)
  {
    StandIns.SentEmails.Add(message);
    string attachments = message.Attachments?.Count > 0 ? $" [{string.Join(", ", message.Attachments.Select(a => a.FileName))}]" : "";
    Console.WriteLine($"(email to {string.Join(", ", message.To ?? new List<string>())}: {message.Subject}{attachments})");
    return Task.CompletedTask;
  }
}
