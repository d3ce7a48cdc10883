using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using DalveLio.UI.Language.Attached;
using DalveLio.UI.Language.Service;

namespace DalveLio.UI.IxtelinControls;

/// <summary>
/// Builds the content object for a dialog type from its parameter.
/// </summary>
public delegate object IxtelinDialogFrameCreateDialogContentDelegate(Type dialogType, object parameter);
