/*
 * Maps four dialog view model types to dialogs built in code, so a dialog view model of one of
 * those types is shown through its matching builder method.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Ralnelor.ViewModels;

namespace Ralnelor.Views;

public partial class DialogHost : UserControl
{
    public DialogHost()
    {
        InitializeComponent();
        // The dialogs built in code; the others are templates in DialogHost.axaml.
        DataTemplates.Add(new FuncDataTemplate<NewDivisionDialogViewModel>((_, _) => BuildAddDivisionDialog()));
        DataTemplates.Add(new FuncDataTemplate<DeleteDivisionDialogViewModel>((_, _) => BuildDeleteDivisionDialog()));
        DataTemplates.Add(new FuncDataTemplate<GeoLookupDialogViewModel>((_, _) => BuildPlaceLookupDialog()));
        DataTemplates.Add(new FuncDataTemplate<NewPackDialogViewModel>((_, _) => BuildNewPackDialog()));
    }
}
