using Avalonia.Controls;

namespace AlsaFen.App.Views;

public partial class MixerStrip : UserControl
{
}
