using System.Collections.Generic;

namespace System.Windows;

// Stand-in for PresentationFramework's MessageBox (WPF, which Mono has not), for the add-in's SaveCommand: without it
// Mono can't compile SaveCommand.ExecuteAsync at all. What it shows is noted and answered OK. Cloud.Start hands this
// assembly to the add-in's AppDomain for that assembly name.
public enum MessageBoxResult
{
    None = 0,
    OK = 1,
}

public static class MessageBox
{
    public static List<string> Shown { get; } = new();

    public static MessageBoxResult Show(string messageBoxText)
    {
        Shown.Add(messageBoxText);
        return MessageBoxResult.OK;
    }
}
