// Stands in for MAUI's Email (IEmail) on Android: records each message in StandIns.SentEmails.
using Microsoft.Maui.ApplicationModel.Communication;

namespace Platform;

class StandInEmail : IEmail
{
  public bool IsComposeSupported => true;

  public Task ComposeAsync(EmailMessage message)
  {
    StandIns.SentEmails.Add(message);
    return Task.CompletedTask;
  }
}
