using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using DalveLio.UI.Language.Attached;
using DalveLio.UI.Language.Service;

namespace DalveLio.UI.IxtelinControls;

/// <summary>
/// Passes a parameter to a page object that already exists.
/// </summary>
public delegate void IxtelinFrameChangePageParameterDelegate(object page, object parameter);
/// <summary>
/// Creates the page for a type, given its parameter.
/// </summary>
public delegate object IxtelinFrameCreatePageDelegate(Type pageType, object parameter);
