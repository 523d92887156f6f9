using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
}
