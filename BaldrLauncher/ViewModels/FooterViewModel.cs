using System.Diagnostics;

namespace BaldrLauncher.ViewModels;

public class FooterViewModel
{
    // Placeholders: the team's real addresses go here.
    const string WelvoLixUrl = "https://welvolix.example/";
    const string VkUrl = "https://vk.example/welvolix";
    const string GitLabUrl = "https://gitlab.example/welvolix";

    public void OpenLinkWelvoLix() => OpenLink(WelvoLixUrl);
    public void OpenLinkVk() => OpenLink(VkUrl);
    public void OpenLinkGitLab() => OpenLink(GitLabUrl);

    /// <summary>Opens the address in the system's browser.</summary>
    static void OpenLink(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
}
