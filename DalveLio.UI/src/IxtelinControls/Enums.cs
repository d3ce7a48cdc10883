/*
 * Defines options for when popups open and close, where they sit and align, and which way frame
 * transitions move.
 */
using System;

namespace DalveLio.UI.IxtelinControls;

public enum PopupOpenModes { MouseOver, MouseClick, Manual }
/// <summary>
/// Close modes combine bitwise, so MouseLeave | ClickOutside is 3, while Manual is 0 and sets no
/// automatic close.
/// </summary>
[Flags]
public enum PopupCloseModes { Manual = 0, MouseLeave = 1, ClickOutside = 2, ClickTarget = 4 }

public enum PopupPositions { Left, Top, Right, Bottom }
public enum PopupAlignments { Left, Top, Right, Bottom, Center }

public enum IxtelinFrameTransitionDirections { Forward, Back }
