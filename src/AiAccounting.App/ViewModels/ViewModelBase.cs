/*
 * Shared observable base that gives view models property change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace AiAccounting.App.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
