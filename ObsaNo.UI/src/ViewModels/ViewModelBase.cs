/*
 * Common base that gives every view model ReactiveObject change notification.
 */
using ReactiveUI;

namespace ObsaNo.UI.ViewModels;

public class ViewModelBase : ReactiveObject;
