/*
 * Shared static brushes that colour grid rows by classification (spam, good, undetermined, event
 * log) in normal, alternate and selected forms, plus a grey brush for the text of deleted rows.
 * Normal and alternate brushes are built by the Set methods from App's colour sets. If one is
 * still null when first read, its getter derives it from the matching selected brush with a fixed
 * alpha. ChangeOpacity fades the existing brushes and stores the level in currentOpacity, so
 * brushes created later start at it. Each Set method replaces brush instances and raises
 * StaticPropertyChanged so bindings fetch the new ones.
 */
using System;
using System.ComponentModel;
using System.Windows.Media;

namespace MailWasherPro
{
    public class GridColours
    {
        /// <summary>
        /// Alpha byte given to a lazily derived normal-row brush; the alternate value below makes
        /// the other row kind more transparent while keeping the selected colour's RGB.
        /// </summary>
        public const int ColourAlphaOriginal = 100;
        public const int ColourAlphaAlt = 75;
        public const int ColourAlphaSelected = 255;
        /// <summary>
        /// Lower limit for the selected-row brushes in ChangeOpacity, so selected rows never fade
        /// below 40% while other rows can.
        /// </summary>
        public const double MinSelectedOpacity = 0.4;

        /// <summary>
        /// Normal and alternate row brushes start null; their getters build them on first read
        /// unless a Set method has already done so.
        /// </summary>
        private static SolidColorBrush spamBrush = null;
        private static SolidColorBrush goodBrush = null;
        private static SolidColorBrush undeterminedBrush = null;
        private static SolidColorBrush spamBrushAlt = null;
        private static SolidColorBrush goodBrushAlt = null;
        private static SolidColorBrush undeterminedBrushAlt = null;
        /// <summary>
        /// Selected-row brushes start with fixed colours and are never null, since the Set methods
        /// only replace them with new instances.
        /// </summary>
        private static SolidColorBrush selectedSpamBrush = new SolidColorBrush(Color.FromRgb(222, 0, 40));
        private static SolidColorBrush selectedGoodBrush = new SolidColorBrush(Color.FromRgb(39, 175, 33));
        private static SolidColorBrush selectedUndeterminedBrush = new SolidColorBrush(Color.FromRgb(83, 115, 156));
        /// <summary>
        /// The event log brushes are never replaced by any Set method; only ChangeOpacity touches
        /// them, which is why it uses them without a null check.
        /// </summary>
        private static SolidColorBrush selectedEventLogBrush = new SolidColorBrush(Color.FromRgb(146, 116, 65));
        private static SolidColorBrush eventLogBrush = new SolidColorBrush(Color.FromRgb(223, 196, 143));
        private static SolidColorBrush eventLogBrushAlt = new SolidColorBrush(Color.FromRgb(236, 213, 168));
        private static SolidColorBrush deletedForegroundBrush = new SolidColorBrush(Color.FromRgb(150, 150, 150));
        /// <summary>
        /// Last opacity passed to ChangeOpacity; every brush created afterwards by a getter or Set
        /// method starts at this level.
        /// </summary>
        private static double currentOpacity = 1.0;
        /// <summary>
        /// Holds the useWhite flag from the last SetUndeterminedColour call, read through
        /// UndeterminedWhite.
        /// </summary>
        private static bool undeterminedWhite = false;

        /// <summary>
        /// Raised by the Set methods for every property, so the grid's bindings to the brushes read
        /// the new instances.
        /// </summary>
        public static event EventHandler<PropertyChangedEventArgs> StaticPropertyChanged;

        /// <summary>
        /// Changes Opacity on the existing brush instances rather than replacing them, so bindings
        /// already holding these brushes update without StaticPropertyChanged. Null normal and
        /// alternate brushes are skipped; they pick up currentOpacity when they are created.
        /// </summary>
        public static void ChangeOpacity(double opacity)
        {
            if (spamBrush != null) spamBrush.Opacity = opacity;
            if (goodBrush != null) goodBrush.Opacity = opacity;
            if (undeterminedBrush != null) undeterminedBrush.Opacity = opacity;
            if (spamBrushAlt != null) spamBrushAlt.Opacity = opacity;
            if (goodBrushAlt != null) goodBrushAlt.Opacity = opacity;
            if (undeterminedBrushAlt != null) undeterminedBrushAlt.Opacity = opacity;
            eventLogBrush.Opacity = opacity;
            eventLogBrushAlt.Opacity = opacity;

            // Example: opacity 0.25 sets normal rows to 0.25 but sets the selected brushes to 0.4;
            // opacity 0.6 is used unchanged for both. Exactly 0.4 falls to the else branch with
            // the same result.
            if (opacity > MinSelectedOpacity)
            {
                selectedSpamBrush.Opacity = opacity;
                selectedGoodBrush.Opacity = opacity;
                selectedUndeterminedBrush.Opacity = opacity;
                selectedEventLogBrush.Opacity = opacity;
            }
            else
            {
                selectedSpamBrush.Opacity = MinSelectedOpacity;
                selectedGoodBrush.Opacity = MinSelectedOpacity;
                selectedUndeterminedBrush.Opacity = MinSelectedOpacity;
                selectedEventLogBrush.Opacity = MinSelectedOpacity;
            }

            currentOpacity = opacity;
        }
        /// <summary>
        /// Picks odd, even and selected colours from App's good colour set index. An index other
        /// than 0, 1 or 2 replaces nothing but still raises the change event. The new brushes take
        /// currentOpacity directly.
        /// </summary>
        public static void SetGoodColour(Color colour)
        {
            switch (App.RowStatusGoodColourSet)
            {
                case 0:
                    goodBrush = new SolidColorBrush(App.rowStatusColourGoodOdd1.Color) { Opacity = currentOpacity };
                    goodBrushAlt = new SolidColorBrush(App.rowStatusColourGoodEven1.Color) { Opacity = currentOpacity };
                    selectedGoodBrush = new SolidColorBrush(App.rowStatusColourGoodSelected1.Color) { Opacity = currentOpacity };
                    break;
                case 1:
                    goodBrush = new SolidColorBrush(App.rowStatusColourGoodOdd2.Color) { Opacity = currentOpacity };
                    goodBrushAlt = new SolidColorBrush(App.rowStatusColourGoodEven2.Color) { Opacity = currentOpacity };
                    selectedGoodBrush = new SolidColorBrush(App.rowStatusColourGoodSelected2.Color) { Opacity = currentOpacity };
                    break;
                case 2:
                    goodBrush = new SolidColorBrush(App.rowStatusColourGoodOdd3.Color) { Opacity = currentOpacity };
                    goodBrushAlt = new SolidColorBrush(App.rowStatusColourGoodEven3.Color) { Opacity = currentOpacity };
                    selectedGoodBrush = new SolidColorBrush(App.rowStatusColourGoodSelected3.Color) { Opacity = currentOpacity };
                    break;
            }
            // A null property name tells WPF bindings that every static property may have changed,
            // so all the brush bindings read their values again.
            StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(null));
        }
        /// <summary>
        /// Same pattern as SetGoodColour, driven by App's spam colour set index.
        /// </summary>
        public static void SetSpamColour(Color colour)
        {
            switch (App.RowStatusSpamColourSet)
            {
                case 0:
                    spamBrush = new SolidColorBrush(App.rowStatusColourSpamOdd1.Color) { Opacity = currentOpacity };
                    spamBrushAlt = new SolidColorBrush(App.rowStatusColourSpamEven1.Color) { Opacity = currentOpacity };
                    selectedSpamBrush = new SolidColorBrush(App.rowStatusColourSpamSelected1.Color) { Opacity = currentOpacity };
                    break;

                case 1:
                    spamBrush = new SolidColorBrush(App.rowStatusColourSpamOdd2.Color) { Opacity = currentOpacity };
                    spamBrushAlt = new SolidColorBrush(App.rowStatusColourSpamEven2.Color) { Opacity = currentOpacity };
                    selectedSpamBrush = new SolidColorBrush(App.rowStatusColourSpamSelected2.Color) { Opacity = currentOpacity };
                    break;

                case 2:
                    spamBrush = new SolidColorBrush(App.rowStatusColourSpamOdd3.Color) { Opacity = currentOpacity };
                    spamBrushAlt = new SolidColorBrush(App.rowStatusColourSpamEven3.Color) { Opacity = currentOpacity };
                    selectedSpamBrush = new SolidColorBrush(App.rowStatusColourSpamSelected3.Color) { Opacity = currentOpacity };
                    break;
            }
            StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(null));
        }
        /// <summary>
        /// Both useWhite branches choose by App.RowStatusGoodColourSet and load the same
        /// undetermined colours; the flag is otherwise only recorded in undeterminedWhite.
        /// </summary>
        public static void SetUndeterminedColour(Color colour, bool useWhite)
        {
            if (useWhite)
            {
                switch (App.RowStatusGoodColourSet)
                {
                    case 0:
                        undeterminedBrush = new SolidColorBrush(App.rowStatusColourUndeterminedOdd1.Color) { Opacity = currentOpacity };
                        undeterminedBrushAlt = new SolidColorBrush(App.rowStatusColourUndeterminedEven1.Color) { Opacity = currentOpacity };
                        selectedUndeterminedBrush = new SolidColorBrush(App.rowStatusColourUndeterminedSelected1.Color) { Opacity = currentOpacity };
                        break;
                    case 1:
                        undeterminedBrush = new SolidColorBrush(App.rowStatusColourUndeterminedOdd2.Color) { Opacity = currentOpacity };
                        undeterminedBrushAlt = new SolidColorBrush(App.rowStatusColourUndeterminedEven2.Color) { Opacity = currentOpacity };
                        selectedUndeterminedBrush = new SolidColorBrush(App.rowStatusColourUndeterminedSelected2.Color) { Opacity = currentOpacity };
                        break;
                    case 2:
                        undeterminedBrush = new SolidColorBrush(App.rowStatusColourUndeterminedOdd3.Color) { Opacity = currentOpacity };
                        undeterminedBrushAlt = new SolidColorBrush(App.rowStatusColourUndeterminedEven3.Color) { Opacity = currentOpacity };
                        selectedUndeterminedBrush = new SolidColorBrush(App.rowStatusColourUndeterminedSelected3.Color) { Opacity = currentOpacity };
                        break;
                }
            }
            else
            {
                switch (App.RowStatusGoodColourSet)
                {
                    case 0:
                        undeterminedBrush = new SolidColorBrush(App.rowStatusColourUndeterminedOdd1.Color) { Opacity = currentOpacity };
                        undeterminedBrushAlt = new SolidColorBrush(App.rowStatusColourUndeterminedEven1.Color) { Opacity = currentOpacity };
                        selectedUndeterminedBrush = new SolidColorBrush(App.rowStatusColourUndeterminedSelected1.Color) { Opacity = currentOpacity };
                        break;
                    case 1:
                        undeterminedBrush = new SolidColorBrush(App.rowStatusColourUndeterminedOdd2.Color) { Opacity = currentOpacity };
                        undeterminedBrushAlt = new SolidColorBrush(App.rowStatusColourUndeterminedEven2.Color) { Opacity = currentOpacity };
                        selectedUndeterminedBrush = new SolidColorBrush(App.rowStatusColourUndeterminedSelected2.Color) { Opacity = currentOpacity };
                        break;
                    case 2:
                        undeterminedBrush = new SolidColorBrush(App.rowStatusColourUndeterminedOdd3.Color) { Opacity = currentOpacity };
                        undeterminedBrushAlt = new SolidColorBrush(App.rowStatusColourUndeterminedEven3.Color) { Opacity = currentOpacity };
                        selectedUndeterminedBrush = new SolidColorBrush(App.rowStatusColourUndeterminedSelected3.Color) { Opacity = currentOpacity };
                        break;
                }
            }
            undeterminedWhite = useWhite;
            StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(null));
        }

        /// <summary>
        /// Built on first read when no Set method has run, from the selected spam colour's RGB with
        /// alpha 100. Example: the initial selected colour (222, 0, 40) gives ARGB (100, 222, 0,
        /// 40), and Opacity is applied on top of that.
        /// </summary>
        public static SolidColorBrush SpamBrush
        {
            get
            {
                if (spamBrush == null)
                {
                    Color colour = selectedSpamBrush.Color;
                    colour.A = ColourAlphaOriginal;
                    spamBrush = new SolidColorBrush(colour);
                    spamBrush.Opacity = currentOpacity;
                }
                return spamBrush;
            }
        }

        public static SolidColorBrush DeletedForegroundBrush
        {
            get
            {
                return deletedForegroundBrush;
            }
        }
        /// <summary>
        /// Same lazy derivation as SpamBrush from the selected good colour, so the initial (39,
        /// 175, 33) becomes ARGB (100, 39, 175, 33).
        /// </summary>
        public static SolidColorBrush GoodBrush
        {
            get
            {
                if (goodBrush == null)
                {
                    Color colour = selectedGoodBrush.Color;
                    colour.A = ColourAlphaOriginal;
                    goodBrush = new SolidColorBrush(colour);
                    goodBrush.Opacity = currentOpacity;
                }
                return goodBrush;
            }
        }
        /// <summary>
        /// Same lazy derivation from the selected undetermined colour, with alpha 100.
        /// </summary>
        public static SolidColorBrush UndeterminedBrush
        {
            get
            {
                if (undeterminedBrush == null)
                {
                    Color colour = selectedUndeterminedBrush.Color;
                    colour.A = ColourAlphaOriginal;
                    undeterminedBrush = new SolidColorBrush(colour);
                    undeterminedBrush.Opacity = currentOpacity;
                }
                return undeterminedBrush;
            }
        }
        /// <summary>
        /// The alternate form uses alpha 75 instead of 100, so the initial spam colour yields ARGB
        /// (75, 222, 0, 40), more transparent than SpamBrush.
        /// </summary>
        public static SolidColorBrush SpamBrushAlt
        {
            get
            {
                if (spamBrushAlt == null)
                {
                    Color colour = selectedSpamBrush.Color;
                    colour.A = ColourAlphaAlt;
                    spamBrushAlt = new SolidColorBrush(colour);
                    spamBrushAlt.Opacity = currentOpacity;
                }
                return spamBrushAlt;
            }
        }
        /// <summary>
        /// Alpha 75 variant of the selected good colour, built once on first read.
        /// </summary>
        public static SolidColorBrush GoodBrushAlt
        {
            get
            {
                if (goodBrushAlt == null)
                {
                    Color colour = selectedGoodBrush.Color;
                    colour.A = ColourAlphaAlt;
                    goodBrushAlt = new SolidColorBrush(colour);
                    goodBrushAlt.Opacity = currentOpacity;
                }
                return goodBrushAlt;
            }
        }
        /// <summary>
        /// Alpha 75 variant of the selected undetermined colour, built once on first read.
        /// </summary>
        public static SolidColorBrush UndeterminedBrushAlt
        {
            get
            {
                if (undeterminedBrushAlt == null)
                {
                    Color colour = selectedUndeterminedBrush.Color;
                    colour.A = ColourAlphaAlt;
                    undeterminedBrushAlt = new SolidColorBrush(colour);
                    undeterminedBrushAlt.Opacity = currentOpacity;
                }
                return undeterminedBrushAlt;
            }
        }
        /// <summary>
        /// Returned as stored; a Set method swaps in a new instance instead of changing this one.
        /// </summary>
        public static SolidColorBrush SelectedSpamBrush
        {
            get
            {
                return selectedSpamBrush;
            }
        }
        public static SolidColorBrush SelectedGoodBrush
        {
            get
            {
                return selectedGoodBrush;
            }
        }
        public static SolidColorBrush SelectedUndeterminedBrush
        {
            get
            {
                return selectedUndeterminedBrush;
            }
        }
        public static SolidColorBrush SelectedEventLogBrush
        {
            get
            {
                return selectedEventLogBrush;
            }
        }
        
        public static SolidColorBrush EventLogBrush
        {
            get
            {
                return eventLogBrush;
            }
        }
        public static SolidColorBrush EventLogBrushAlt
        {
            get
            {
                return eventLogBrushAlt;
            }
        }
        public static bool UndeterminedWhite
        {
            get
            {
                return undeterminedWhite;
            }
        }
    }
}
