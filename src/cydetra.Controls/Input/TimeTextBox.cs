/*
 * Edits a time of day as a fixed five-character "hh:mm" text whose four digit positions show '_'
 * when empty, and keeps the nullable SelectedTime and HasInputError in step with it. Typing and
 * pasting fill up to four digits, Backspace and Delete blank one position in place, Up and Down
 * step hours or minutes, and losing focus commits the entry by normalising or clearing it. Text is
 * turned into a time through TryGetTimeRespectingRange, which either rejects times outside
 * MinTime..MaxTime or clamps them when IsClampEnabled is set. Writes made by the control are
 * wrapped in _isInternalUpdate so that OnTextChanged and OnSelectedTimeChanged do not reformat or
 * re-parse them.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace cydetra.Controls.Input
{
    /// <summary>
    /// Маскированный ввод времени формата "hh:mm":
    /// - показывает "__:__" по умолчанию;
    /// - можно редактировать как в 1С (курсор не "прыгает");
    /// - поддерживает диапазон MinTime / MaxTime;
    /// - при IsClampEnabled клампит введённое значение к диапазону.
    /// </summary>
    public class TimeTextBox : TextBox
    {
        #region Поля

        /// <summary>
        /// Raised while the control writes Text or SelectedTime itself. During that time
        /// OnTextChanged passes the change straight to the base, and OnSelectedTimeChanged ignores
        /// it.
        /// </summary>
        private bool _isInternalUpdate;

        #endregion
        #region Конструктор

        public TimeTextBox()
        {
            // Инициализация
            _isInternalUpdate = true;

            // Starts empty: four placeholders around the colon, with SelectedTime null.
            Text = "__:__";
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Right;
            CaretIndex = 0;

            _isInternalUpdate = false;

            PreviewTextInput += OnPreviewTextInput;
            // LostFocus is where a partial or out-of-range entry is finally normalised or cleared.
            LostFocus += OnLostFocus;

            // чтобы ловить вставку с клавиатуры/контекстного меню,
            // сами цифры обрабатываем через OnPaste
            DataObject.AddPastingHandler(this, OnPaste);
        }

        #endregion
        #region DependencyProperties

        // Текущее значение
        public static readonly DependencyProperty SelectedTimeProperty =
            DependencyProperty.Register(
                nameof(SelectedTime),
                typeof(TimeSpan?),
                typeof(TimeTextBox),
                new FrameworkPropertyMetadata(
                    null,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnSelectedTimeChanged));

        /// <summary>
        /// Null whenever the text holds no complete, accepted time.
        /// </summary>
        public TimeSpan? SelectedTime
        {
            get => (TimeSpan?)GetValue(SelectedTimeProperty);
            set => SetValue(SelectedTimeProperty, value);
        }

        private static void OnSelectedTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ctl = (TimeTextBox)d;
            if (ctl._isInternalUpdate)
                return;

            // The text is set without going through parsing. A value from outside replaces any
            // invalid input, so the error is cleared, and one outside MinTime/MaxTime is then
            // clamped or cleared with an error, as when the bounds change.
            ctl._isInternalUpdate = true;
            // The "hh\:mm" format shows only the hours and minutes components, so days and seconds
            // are not displayed; for example, 1.02:30:45 shows as "02:30".
            if (e.NewValue is TimeSpan t)
                ctl.Text = t.ToString(@"hh\:mm");
            else
                ctl.Text = "__:__";
            ctl.HasInputError = false;
            ctl._isInternalUpdate = false;
            // Called after the flag is lowered, because EnsureSelectedTimeInRange raises and
            // clears it on its own.
            ctl.EnsureSelectedTimeInRange();
        }

        // Границы
        public static readonly DependencyProperty MinTimeProperty =
            DependencyProperty.Register(
                nameof(MinTime),
                typeof(TimeSpan),
                typeof(TimeTextBox),
                new FrameworkPropertyMetadata(
                    TimeSpan.Zero,
                    new PropertyChangedCallback(OnMinTimeChanged),
                    new CoerceValueCallback(CoerceMinTime)));

        public TimeSpan MinTime
        {
            get => (TimeSpan)GetValue(MinTimeProperty);
            set => SetValue(MinTimeProperty, value);
        }

        /// <summary>
        /// MinTime can never rise above the current MaxTime. For example, with MaxTime 18:00,
        /// setting MinTime to 20:00 yields 18:00. WPF keeps the requested base value, so raising
        /// MaxTime later and re-coercing lets MinTime reach 20:00.
        /// </summary>
        private static object CoerceMinTime(DependencyObject d, object baseValue)
        {
            var ctl = (TimeTextBox)d;
            var v = (TimeSpan)baseValue;
            if (v > ctl.MaxTime)
                v = ctl.MaxTime;
            return v;
        }

        /// <summary>
        /// Re-coerces MaxTime against the new lower bound, then checks the current value against
        /// the new range.
        /// </summary>
        private static void OnMinTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ctl = (TimeTextBox)d;
            ctl.CoerceValue(MaxTimeProperty);
            ctl.EnsureSelectedTimeInRange();
        }

        /// <summary>
        /// The default upper bound of 23:59 is the largest time the four-digit text can express.
        /// </summary>
        public static readonly DependencyProperty MaxTimeProperty =
            DependencyProperty.Register(
                nameof(MaxTime),
                typeof(TimeSpan),
                typeof(TimeTextBox),
                new FrameworkPropertyMetadata(
                    new TimeSpan(23, 59, 0),
                    new PropertyChangedCallback(OnMaxTimeChanged),
                    new CoerceValueCallback(CoerceMaxTime)));

        public TimeSpan MaxTime
        {
            get => (TimeSpan)GetValue(MaxTimeProperty);
            set => SetValue(MaxTimeProperty, value);
        }

        /// <summary>
        /// Mirror of CoerceMinTime: MaxTime is never allowed below the current MinTime.
        /// </summary>
        private static object CoerceMaxTime(DependencyObject d, object baseValue)
        {
            var ctl = (TimeTextBox)d;
            var v = (TimeSpan)baseValue;
            if (v < ctl.MinTime)
                v = ctl.MinTime;
            return v;
        }

        private static void OnMaxTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ctl = (TimeTextBox)d;
            ctl.CoerceValue(MinTimeProperty);
            ctl.EnsureSelectedTimeInRange();
        }

        // Режим поведения при некорректных/вне диапазона значениях
        public static readonly DependencyProperty IsClampEnabledProperty =
            DependencyProperty.Register(
                nameof(IsClampEnabled),
                typeof(bool),
                typeof(TimeTextBox),
                new PropertyMetadata(false, OnIsClampEnabledChanged));

        /// <summary>
        /// Chooses between moving out-of-range times to the nearest bound and rejecting them as
        /// errors. Changing it re-checks the current value.
        /// </summary>
        public bool IsClampEnabled
        {
            get => (bool)GetValue(IsClampEnabledProperty);
            set => SetValue(IsClampEnabledProperty, value);
        }

        private static void OnIsClampEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((TimeTextBox)d).EnsureSelectedTimeInRange();
        }

        // Цвет ошибки времени (вне диапазона / не время)
        public static readonly DependencyProperty ErrorBrushProperty =
            DependencyProperty.Register(
                nameof(ErrorBrush),
                typeof(Brush),
                typeof(TimeTextBox),
                new PropertyMetadata(Brushes.Red));

        public Brush? ErrorBrush
        {
            get => (Brush?)GetValue(ErrorBrushProperty);
            set => SetValue(ErrorBrushProperty, value);
        }

        // Текущая ошибка — тайм не берётся или вне заданных границ
        public static readonly DependencyProperty HasInputErrorProperty =
            DependencyProperty.Register(
                nameof(HasInputError),
                typeof(bool),
                typeof(TimeTextBox),
                new PropertyMetadata(false));

        /// <summary>
        /// Only the control and subclasses can set it. It is true after text that is not a valid
        /// time, or after an out-of-range time while clamping is off.
        /// </summary>
        public bool HasInputError
        {
            get => (bool)GetValue(HasInputErrorProperty);
            protected set => SetValue(HasInputErrorProperty, value);
        }
        #endregion
        #region Внутренняя текстовая логика диапазона/буфера

        /// <summary>
        /// Null and in-range values are left alone. Otherwise, with clamping the value moves to the
        /// nearer bound and is shown; without clamping, value and text are cleared and the error is
        /// flagged. For example, with range 08:00-18:00, the value 20:15 becomes 18:00 or null. Its
        /// writes are flagged so OnSelectedTimeChanged does not format the text again.
        /// </summary>
        private void EnsureSelectedTimeInRange()
        {
            if (SelectedTime is not TimeSpan t)
                return;

            if (t >= MinTime && t <= MaxTime)
                return;

            _isInternalUpdate = true;

            if (IsClampEnabled)
            {
                var clamped = ClampToRange(t);
                SelectedTime = clamped;
                Text = clamped.ToString(@"hh\:mm");
                HasInputError = false;
            }
            else
            {
                SelectedTime = null;
                Text = "__:__";
                HasInputError = true;
            }

            _isInternalUpdate = false;
        }

        /// <summary>
        /// Coercion keeps MinTime at or below MaxTime, so the result always lies within the range.
        /// </summary>
        private TimeSpan ClampToRange(TimeSpan t)
        {
            if (t < MinTime) return MinTime;
            if (t > MaxTime) return MaxTime;
            return t;
        }

        private bool TryGetTimeRespectingRange(string text, out TimeSpan result)
        {
            // Takes exactly four digits from anywhere in the text, ignoring ':' and '_'; the first
            // two are hours and the next two minutes. Strict mode refuses hours above 23, minutes
            // above 59 and times outside the range. Clamp mode limits hours and minutes separately
            // and then clamps to the range, so any four digits succeed. For example, "99:75" gives
            // 23:59 with clamping and fails without it.
            result = default;
            if (string.IsNullOrWhiteSpace(text))
                return false;

            // Берем только цифры, строго 4 штуки
            var digits = new string((text ?? string.Empty).Where(char.IsDigit).ToArray());
            if (digits.Length != 4)
                return false;

            if (!int.TryParse(digits.Substring(0, 2), out var h))
                return false;
            if (!int.TryParse(digits.Substring(2, 2), out var m))
                return false;

            // Исходный "сырой" результат
            bool baseValid = h >= 0 && h <= 23 && m >= 0 && m <= 59;
            var hClamped = Math.Max(0, Math.Min(h, 23));
            var mClamped = Math.Max(0, Math.Min(m, 59));

            var raw = new TimeSpan(hClamped, mClamped, 0);

            if (!IsClampEnabled)
            {
                // Режим "строгий"
                if (!baseValid)
                    return false;
                if (raw < MinTime || raw > MaxTime)
                    return false;

                result = raw;
                return true;
            }

            // Режим клампа — клампим к диапазону
            result = ClampToRange(raw);
            return true;
        }

        /// <summary>
        /// An all-placeholder text is a valid empty state, not an error. One to three digits fail
        /// parsing and set the error, so a partly typed time counts as an error until it is
        /// complete. Callers raise the flag first, so the SelectedTime write does not rewrite Text.
        /// </summary>
        private void UpdateSelectedTimeAndError()
        {
            // Пустой буфер — просто пустое значение без ошибки
            var digits = new string((Text ?? string.Empty).Where(char.IsDigit).ToArray());

            if (digits.Length == 0)
            {
                SelectedTime = null;
                HasInputError = false;
                return;
            }

            if (TryGetTimeRespectingRange(Text, out var t))
            {
                SelectedTime = t;
                HasInputError = false;
            }
            else
            {
                SelectedTime = null;
                HasInputError = true;
            }
        }
        #endregion
        #region Обработка редактирования

        /// <summary>
        /// A text change not made by the control, such as setting Text from outside, is reduced to
        /// its first four digits, laid out as "hh:mm" and parsed. For example, setting Text to
        /// "9:5" gives "95:__" and an error. The inner assignment raises a nested change that,
        /// being flagged, only reaches the base.
        /// </summary>
        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            if (_isInternalUpdate)
            {
                base.OnTextChanged(e);
                return;
            }

            _isInternalUpdate = true;
            Text = FormatTextAsTime(Text);

            UpdateSelectedTimeAndError();

            _isInternalUpdate = false;
            base.OnTextChanged(e);
        }

        /// <summary>
        /// Only all-digit input is accepted, and new digits are appended after those present
        /// whatever the caret position. Because the text is rebuilt from digits alone, a blanked
        /// middle position closes up: "1_:3_" plus a typed '5' gives digits "135", shown as
        /// "13:5_". Once four digits are present, further typing is swallowed.
        /// </summary>
        private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!e.Text.All(char.IsDigit))
            {
                e.Handled = true;
                return;
            }

            var digits = new string((Text ?? string.Empty).Where(char.IsDigit).ToArray());
            if (digits.Length >= 4)
            {
                e.Handled = true;
                return;
            }

            var newDigits = digits + e.Text;
            if (newDigits.Length > 4)
                newDigits = newDigits.Substring(0, 4);

            _isInternalUpdate = true;
            Text = FormatDigits(newDigits);

            // Курсор всегда в первую незаполненную позицию
            var underscorePos = Text.IndexOf('_');
            CaretIndex = underscorePos >= 0 ? underscorePos : Text.Length;

            UpdateSelectedTimeAndError();

            _isInternalUpdate = false;
            e.Handled = true;
        }

        /// <summary>
        /// Pasted text replaces the current value rather than appending: its first four digits are
        /// laid out from scratch, so "7:45 pm" becomes "74:5_". Data that is not text, or text
        /// without digits, cancels the paste and leaves the field unchanged.
        /// </summary>
        private void OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            if (!e.SourceDataObject.GetDataPresent(DataFormats.Text, true))
            {
                e.CancelCommand();
                return;
            }

            var pasted = e.SourceDataObject.GetData(DataFormats.Text) as string ?? string.Empty;
            var digits = new string(pasted.Where(char.IsDigit).ToArray());
            if (digits.Length == 0)
            {
                e.CancelCommand();
                return;
            }

            if (digits.Length > 4)
                digits = digits.Substring(0, 4);

            _isInternalUpdate = true;
            Text = FormatDigits(digits);

            var underscorePos = Text.IndexOf('_');
            CaretIndex = underscorePos >= 0 ? underscorePos : Text.Length;

            UpdateSelectedTimeAndError();

            _isInternalUpdate = false;
            // The base paste is always cancelled, so the clipboard text is never inserted as is.
            e.CancelCommand();
        }

        /// <summary>
        /// Commits the entry. An empty field ends cleared and error-free. A parsable time is
        /// rewritten in canonical form, which makes a clamped value visible. Anything else, partial
        /// entries included, clears value and text and sets the error; for example, leaving "7_:__"
        /// gives "__:__" with HasInputError true.
        /// </summary>
        private void OnLostFocus(object sender, RoutedEventArgs e)
        {
            var digits = new string((Text ?? string.Empty).Where(char.IsDigit).ToArray());
            if (digits.Length == 0)
            {
                _isInternalUpdate = true;
                SelectedTime = null;
                HasInputError = false;
                Text = "__:__";
                _isInternalUpdate = false;
                return;
            }

            if (TryGetTimeRespectingRange(Text, out var t))
            {
                _isInternalUpdate = true;
                SelectedTime = t;
                HasInputError = false;
                Text = t.ToString(@"hh\:mm");
                _isInternalUpdate = false;
            }
            else
            {
                _isInternalUpdate = true;
                SelectedTime = null;
                HasInputError = true;
                Text = "__:__";
                _isInternalUpdate = false;
            }
        }
        /// <summary>
        /// Left and Right are only redirected around the colon. All other keys and caret moves go
        /// through the base TextBox.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);

            switch (e.Key)
            {
                case Key.Back:
                    HandleBackspace(e);
                    break;
                case Key.Delete:
                    HandleDelete(e);
                    break;
                case Key.Up:
                    HandleArrowIncrement(e, 1);
                    break;
                case Key.Down:
                    HandleArrowIncrement(e, -1);
                    break;
                case Key.Left:
                    HandleLeft(e);
                    break;
                case Key.Right:
                    HandleRight(e);
                    break;
            }
        }
        /// <summary>
        /// Blanks the digit before the caret in place, jumping over the colon, and leaves the caret
        /// where that digit was, so the other digits keep their positions. For example, "12:34"
        /// with the caret at 3 blanks index 1, giving "1_:34" with the caret at 1.
        /// </summary>
        private void HandleBackspace(KeyEventArgs e)
        {
            e.Handled = true;

            var mask = Text.ToCharArray();
            var caret = CaretIndex;
            if (caret <= 0)
                return;

            int deletePos = caret - 1;

            // Пропускаем ':'
            if (deletePos == 2)
                deletePos--;

            if (deletePos < 0 || deletePos >= mask.Length)
                return;

            if (mask[deletePos] != ':')
                mask[deletePos] = '_';

            ApplyMaskAndUpdate(mask, deletePos);
        }

        /// <summary>
        /// Blanks the digit at the caret, jumping forward over the colon, and leaves the caret on
        /// the blanked position. With the caret at the end nothing changes.
        /// </summary>
        private void HandleDelete(KeyEventArgs e)
        {
            e.Handled = true;

            var mask = Text.ToCharArray();
            var caret = CaretIndex;

            int deletePos = caret;
            // Пропускаем ':'
            if (deletePos == 2)
                deletePos++;

            if (deletePos < 0 || deletePos >= mask.Length)
                return;

            if (mask[deletePos] != ':')
                mask[deletePos] = '_';

            ApplyMaskAndUpdate(mask, deletePos);
        }

        /// <summary>
        /// Caret positions 0 to 2 step hours and 3 to 5 step minutes. An empty value starts from
        /// MinTime. Minutes carry into hours, and results are clamped rather than wrapped. For
        /// example, 10:59 with Up in the minutes gives 11:00, and 23:30 with Up in the hours gives
        /// 24:30, clamped to the default 23:59.
        /// </summary>
        private void HandleArrowIncrement(KeyEventArgs e, int direction)
        {
            e.Handled = true;

            var caret = CaretIndex;
            bool isHours = caret <= 2;
            var current = SelectedTime ?? MinTime;

            var delta = isHours ? TimeSpan.FromHours(1) : TimeSpan.FromMinutes(1);
            if (direction < 0)
                delta = -delta;

            var newTime = current + delta;
            newTime = ClampToRange(newTime);

            _isInternalUpdate = true;
            SelectedTime = newTime;
            HasInputError = false;

            Text = newTime.ToString(@"hh\:mm");

            _isInternalUpdate = false;

            // Курсор: в конец часов либо в конец минут
            CaretIndex = isHours ? 2 : 5;
        }


        /// <summary>
        /// Left from position 3, just after the colon, skips position 2 and lands between the two
        /// hour digits.
        /// </summary>
        private void HandleLeft(KeyEventArgs e)
        {
            // Из начала минут — прыгаем в часы (перед вторым символом)
            if (CaretIndex == 3)
            {
                CaretIndex = 1;
                e.Handled = true;
            }
        }

        /// <summary>
        /// From 0 the base TextBox moves the caret to 1 as usual. From 1 or 2 it goes straight past
        /// the colon.
        /// </summary>
        private void HandleRight(KeyEventArgs e)
        {
            // Часы: позиции 1 и 2 -> в минуты (3)
            if (CaretIndex == 1 || CaretIndex == 2)
            {
                CaretIndex = 3;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Writes the edited characters under the flag so that OnTextChanged does not rebuild them
        /// from digits, which would close up the blanked position. It then re-parses and puts the
        /// caret back, kept within the text.
        /// </summary>
        private void ApplyMaskAndUpdate(char[] mask, int caretPosition)
        {
            _isInternalUpdate = true;
            Text = new string(mask);
            UpdateSelectedTimeAndError();
            _isInternalUpdate = false;

            CaretIndex = Math.Max(0, Math.Min(caretPosition, Text.Length));
        }
        #endregion
        #region Утилитарные методы форматирования и парсинга

        /// <summary>
        /// Keeps the first four digits of any string and lays them out as hh:mm with '_' for
        /// missing ones; for example, "1a2b3c4d5" gives "12:34".
        /// </summary>
        public static string FormatTextAsTime(string? input)
        {
            var digits = new string((input ?? string.Empty).Where(char.IsDigit).ToArray());
            if (digits.Length > 4)
                digits = digits.Substring(0, 4);

            return FormatDigits(digits);
        }

        /// <summary>
        /// Digits fill from the left: "7" gives "7_:__", and an empty or null string gives "__:__".
        /// Characters are not checked here, so callers pass digits only.
        /// </summary>
        public static string FormatDigits(string digits)
        {
            if (digits == null)
                digits = string.Empty;

            if (digits.Length > 4)
                digits = digits.Substring(0, 4);

            char h1 = digits.Length > 0 ? digits[0] : '_';
            char h2 = digits.Length > 1 ? digits[1] : '_';
            char m1 = digits.Length > 2 ? digits[2] : '_';
            char m2 = digits.Length > 3 ? digits[3] : '_';

            return $"{h1}{h2}:{m1}{m2}";
        }

        // Статический парсер времени из строки формата "hh:mm"
        public static bool TryParseTime(string? text, out TimeSpan result)
        {
            // Unlike TryGetTimeRespectingRange, this ignores MinTime, MaxTime and clamping, and
            // rejects hours above 23 or minutes above 59; for example, "07:30" parses to 7:30 and
            // "24:00" fails.
            result = default;
            var digits = new string((text ?? string.Empty).Where(char.IsDigit).ToArray());
            if (digits.Length != 4)
                return false;

            if (!int.TryParse(digits.Substring(0, 2), out var h))
                return false;
            if (!int.TryParse(digits.Substring(2, 2), out var m))
                return false;

            if (h < 0 || h > 23) return false;
            if (m < 0 || m > 59) return false;

            result = new TimeSpan(h, m, 0);
            return true;
        }
        #endregion
    }
}
