/*
 * Turns a TextBox into an append-only masked input. The Mask string is parsed into one token per
 * character, each either a fixed literal or an input cell with a validator, and a char buffer of
 * the same length holds what is shown. Typing, pasting and deleting only change RawText (the typed
 * characters without literals), by appending to it or dropping its last character.
 * ApplyRawTextToBuffer then lays RawText over the input cells in mask order and writes Text from
 * the buffer. _isInternalUpdate is raised around each RawText write so its change callback does
 * not rebuild twice, and with an empty Mask most handlers step aside for the base TextBox.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace cydetra.Controls.Input
{
    /// <summary>
    /// Маскированный ввод по принципу 1С/WinForms:
    /// - каждая позиция в маске жёстко привязана к своей позиции в тексте;
    /// - вводимые символы занимают только "позволенные" позиции;
    /// - незаполненные позиции показываются плейсхолдерами "_";
    /// - бэкспейс / delete удаляют последний введённый символ, не схлопывая маску.
    /// </summary>
    public class MaskedTextBox : TextBox
    {
        #region Внутренний токен маски

        /// <summary>
        /// One mask position: a literal carries LiteralChar and no validator, while an input cell
        /// carries a Validator and the IsRequired flag set by RebuildMask.
        /// </summary>
        private struct MaskToken
        {
            public bool IsLiteral;
            public char LiteralChar; // литерал из маски (для отрисовки)
            public char MaskChar;    // символ маски, сохранённый для наглядности
            public bool IsRequired;  // обязательный ввод
            public Func<char, bool>? Validator; // допустимые вводимые символы
        }

        #endregion

        #region Поля

        /// <summary>
        /// Raised while the control writes RawText itself, so OnRawTextChanged ignores that echo
        /// and the caller refreshes the buffer explicitly afterwards.
        /// </summary>
        private bool _isInternalUpdate;
        private List<MaskToken> _tokens = new();
        /// <summary>
        /// Parallel to _tokens: index i holds the literal of token i, or the character placed in
        /// input cell i, or '_' when that cell is empty. Stays null until a Mask is first set and
        /// RebuildMask runs.
        /// </summary>
        private char[]? _buffer; // один токен <-> один символ (литерал или "_")

        #endregion

        #region Конструктор

        /// <summary>
        /// Hooks text input, paste and command routing so that each edit path goes through RawText
        /// rather than through the base TextBox editing.
        /// </summary>
        public MaskedTextBox()
        {
            _isInternalUpdate = true;
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
            _isInternalUpdate = false;

            PreviewTextInput += OnPreviewTextInput;
            DataObject.AddPastingHandler(this, OnPaste);
            // A preview-executed handler lets OnPreviewCommandExecuted catch Cut before the base
            // TextBox runs it.
            CommandManager.AddPreviewExecutedHandler(this, OnPreviewCommandExecuted);
        }

        #endregion

        #region DependencyProperties

        /// <summary>
        /// Changing Mask rebuilds tokens and buffer and re-renders the current RawText under the
        /// new layout.
        /// </summary>
        public static readonly DependencyProperty MaskProperty =
            DependencyProperty.Register(
                nameof(Mask),
                typeof(string),
                typeof(MaskedTextBox),
                new PropertyMetadata(string.Empty, OnMaskChanged));

        public string Mask
        {
            get => (string)GetValue(MaskProperty);
            set => SetValue(MaskProperty, value);
        }
        private static void OnMaskChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
            => ((MaskedTextBox)d).RebuildMask();

        // Голые символы пользователя (без литералов и "_").
        // Двусторонний биндинг, чтобы XAML мог читать и писать "сырую" строку.
        public static readonly DependencyProperty RawTextProperty =
            DependencyProperty.Register(
                nameof(RawText),
                typeof(string),
                typeof(MaskedTextBox),
                new FrameworkPropertyMetadata(
                    string.Empty,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnRawTextChanged));

        /// <summary>
        /// Holds only accepted characters, never literals or placeholders. Typing and paste keep
        /// its length within the number of input cells, but a value set from outside can be longer,
        /// and the extra characters are simply not shown.
        /// </summary>
        public string RawText
        {
            get => (string)GetValue(RawTextProperty);
            set => SetValue(RawTextProperty, value);
        }

        /// <summary>
        /// Only values set from outside, through a binding or code, reach ApplyRawTextToBuffer
        /// here, because the control's own writes are filtered by the flag. A null value is treated
        /// as empty.
        /// </summary>
        private static void OnRawTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ctl = (MaskedTextBox)d;
            if (ctl._isInternalUpdate) return;

            // Внешнее изменение RawText -> обновляем Text и буфер.
            ctl.ApplyRawTextToBuffer(e.NewValue as string ?? string.Empty);
        }

        // Скрывать ли плейсхолдеры ("_"). По умолчанию false.
        public static readonly DependencyProperty HidePlaceholdersProperty =
            DependencyProperty.Register(
                nameof(HidePlaceholders),
                typeof(bool),
                typeof(MaskedTextBox),
                new PropertyMetadata(false, OnHidePlaceholdersChanged));

        /// <summary>
        /// Only affects how BuildDisplayTextFromBuffer renders the buffer; RawText and the buffer
        /// contents stay the same.
        /// </summary>
        public bool HidePlaceholders
        {
            get => (bool)GetValue(HidePlaceholdersProperty);
            set => SetValue(HidePlaceholdersProperty, value);
        }

        /// <summary>
        /// Re-renders from RawText, since only Text depends on the display mode.
        /// </summary>
        private static void OnHidePlaceholdersChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ctl = (MaskedTextBox)d;
            // просто перепишем Text из текущего буфера/RawText
            ctl.ApplyRawTextToBuffer(ctl.RawText ?? string.Empty);
        }

        #endregion

        #region Построение токенов из Mask

        /// <summary>
        /// Parses Mask one character per token: '0', 'L', 'A' and '&amp;' make required cells, and
        /// '9', '?', 'a', '#' and 'C' make optional ones. Any other character becomes a literal.
        /// For example, "(00)-99" gives the literals '(', ')' and '-' and four digit cells, which
        /// is seven tokens and a seven-slot buffer.
        /// </summary>
        private void RebuildMask()
        {
            _tokens.Clear();
            var mask = Mask ?? string.Empty;

            for (int i = 0; i < mask.Length; i++)
            {
                char ch = mask[i];

                switch (ch)
                {
                    case '0':
                        _tokens.Add(CreateToken(ch, isRequired: true, IsDigit));
                        break;
                    case '9':
                        _tokens.Add(CreateToken(ch, isRequired: false, IsDigit));
                        break;

                    case 'L':
                        _tokens.Add(CreateToken(ch, isRequired: true, IsLetter));
                        break;
                    case '?':
                        _tokens.Add(CreateToken(ch, isRequired: false, IsLetter));
                        break;

                    case 'A':
                        _tokens.Add(CreateToken(ch, isRequired: true, IsAlphaNumeric));
                        break;
                    case 'a':
                        _tokens.Add(CreateToken(ch, isRequired: false, IsAlphaNumeric));
                        break;

                    case '#':
                        // цифра, +, -
                        _tokens.Add(CreateToken(ch, isRequired: false, IsDigitPlusMinus));
                        break;

                    case '&':
                        _tokens.Add(CreateToken(ch, isRequired: true, IsPrintable));
                        break;
                    case 'C':
                        _tokens.Add(CreateToken(ch, isRequired: false, IsPrintable));
                        break;

                    default:
                        // литерал: "(", ")", "-", пробелы, точки, и т.д.
                        _tokens.Add(new MaskToken
                        {
                            IsLiteral = true,
                            LiteralChar = ch,
                            MaskChar = ch,
                            IsRequired = false,
                            Validator = null
                        });
                        break;
                }
            }

            // The buffer is resized to the new token count and starts with each literal in place
            // and each input cell as '_'.
            _buffer = new char[_tokens.Count];
            for (int i = 0; i < _tokens.Count; i++)
            {
                if (_tokens[i].IsLiteral)
                    _buffer[i] = _tokens[i].LiteralChar;
                else
                    _buffer[i] = '_';
            }

            // RawText is kept across mask changes and re-laid over the new cells. Characters
            // beyond the new cell count stay in RawText but are not displayed.
            ApplyRawTextToBuffer(RawText ?? string.Empty);
        }

        private static MaskToken CreateToken(char maskChar, bool isRequired, Func<char, bool> validator)
        {
            return new MaskToken
            {
                IsLiteral = false,
                LiteralChar = '\0',
                MaskChar = maskChar,
                IsRequired = isRequired,
                Validator = validator
            };
        }

        /// <summary>
        /// Number of input cells. It bounds RawText length for typing and paste, and it is
        /// recounted on every call.
        /// </summary>
        private int EditableCapacity =>
            _tokens.Count(t => !t.IsLiteral);

        #endregion

        #region Ввод и редактирование

        /// <summary>
        /// Typed text is never inserted at the caret. Only its first character is considered; it is
        /// appended to RawText, the whole Text is regenerated, and the caret is moved to the end.
        /// </summary>
        private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Without a mask the event is left unhandled, so the base TextBox inserts the text as
            // usual.
            if (_tokens.Count == 0)
                return;

            char ch = e.Text.FirstOrDefault();
            // FirstOrDefault yields '\0' for empty composition text, and such input is swallowed.
            if (ch == '\0')
            {
                e.Handled = true;
                return;
            }

            // This is a coarse check against any input cell, not the cell the character will land
            // in. A character accepted here but refused by its own cell stays in RawText and shows
            // as '_'. For example, with mask "L0", typing '5' first passes because of the '0'
            // cell, lands in the 'L' cell and displays as "_".
            if (!IsCharAllowedAnywhere(ch))
            {
                e.Handled = true;
                return;
            }

            string raw = RawText ?? string.Empty;

            // уже введено столько символов, сколько ячеек всего — дальше ничего не принимаем
            if (raw.Length >= EditableCapacity)
            {
                e.Handled = true;
                return;
            }

            // просто добавляем новый символ в "сырой" слой
            string newRaw = raw + ch;

            // The flag stops OnRawTextChanged from re-applying this value, and the next line
            // applies it once.
            _isInternalUpdate = true;
            RawText = newRaw;
            _isInternalUpdate = false;

            ApplyRawTextToBuffer(newRaw);

            // The caret goes after the whole Text. With placeholders shown, that is the end of the
            // mask rather than the next empty cell.
            CaretIndex = Text?.Length ?? 0;
            e.Handled = true;
        }
        /// <summary>
        /// Backspace and Delete are taken over only when a mask is set. Arrow keys keep base
        /// behavior but cannot change where the next character goes, since input always appends.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (_tokens.Count == 0)
                return;

            switch (e.Key)
            {
                case Key.Back: HandleBackspace(e); break;
                case Key.Delete: HandleDelete(e); break;
            }
        }

        /// <summary>
        /// Drops the last character of RawText whatever the caret or selection. The key is marked
        /// handled even when RawText is empty, so the base TextBox never removes a literal or
        /// placeholder.
        /// </summary>
        private void HandleBackspace(KeyEventArgs e)
        {
            e.Handled = true;

            string raw = RawText ?? string.Empty;
            if (raw.Length == 0)
                return;

            // удаляем последний символ "сырого" слоя
            string newRaw = raw.Substring(0, raw.Length - 1);

            _isInternalUpdate = true;
            RawText = newRaw;
            _isInternalUpdate = false;

            ApplyRawTextToBuffer(newRaw);

            CaretIndex = Text?.Length ?? 0;
        }

        private void HandleDelete(KeyEventArgs e)
        {
            // Delete ведёт себя так же, как Backspace: просто удаляет последний символ
            HandleBackspace(e);
        }

        /// <summary>
        /// With a mask, Cut copies the selection and leaves the text as it is: the base TextBox
        /// would remove the selected characters from Text alone, out of step with RawText.
        /// </summary>
        private void OnPreviewCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Without a mask, Cut is left to the base TextBox.
            if (e.Command != ApplicationCommands.Cut || _tokens.Count == 0)
                return;

            Copy();
            e.Handled = true;
        }

        /// <summary>
        /// Appends the clipboard characters that pass IsCharAllowedAnywhere to RawText, skipping
        /// rejected ones instead of stopping at them, until the cell count is reached. A selection
        /// is not replaced. For example, with mask "0000", RawText "12" and a paste of "3x45", the
        /// result keeps '3' and '4' to give "1234".
        /// </summary>
        private void OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            // Non-text data is refused outright, even when no mask is set.
            if (!e.SourceDataObject.GetDataPresent(DataFormats.Text, true))
            {
                e.CancelCommand();
                return;
            }

            string text = e.SourceDataObject.GetData(DataFormats.Text) as string ?? string.Empty;
            // Without a mask the paste is not cancelled, so the base TextBox pastes normally.
            if (_tokens.Count == 0)
                return;

            string raw = RawText ?? string.Empty;
            int capacity = EditableCapacity;

            var chars = new List<char>(raw);
            foreach (char ch in text)
            {
                if (chars.Count >= capacity)
                    break;

                if (IsCharAllowedAnywhere(ch))
                    chars.Add(ch);
            }

            string newRaw = new string(chars.ToArray());

            _isInternalUpdate = true;
            RawText = newRaw;
            _isInternalUpdate = false;

            ApplyRawTextToBuffer(newRaw);
            CaretIndex = Text?.Length ?? 0;
            // The base paste is cancelled so the TextBox never inserts the clipboard text itself.
            e.CancelCommand();
        }

        #endregion

        #region Работа с буфером и отображением

        /// <summary>
        /// Считываем raw-строку пользователя, раскладываем её по ячейкам ввода
        /// в порядке маски и
        /// генерируем итоговый Text (с литералами и плейсхолдерами "_").
        /// </summary>
        private void ApplyRawTextToBuffer(string raw)
        {
            // With no mask, RawText is shown exactly as given.
            if (_tokens.Count == 0 || _buffer == null)
            {
                _isInternalUpdate = true;
                Text = raw;
                _isInternalUpdate = false;
                return;
            }

            if (raw == null)
                raw = string.Empty;

            // Input cells, required and optional alike, in the order of the mask, so that each raw
            // character keeps its position.
            var inputIndices = new List<int>();

            for (int i = 0; i < _tokens.Count; i++)
            {
                if (_tokens[i].IsLiteral)
                    continue;

                inputIndices.Add(i);
            }

            // Сбрасываем все ячейки: литералы + плейсхолдеры
            for (int i = 0; i < _tokens.Count; i++)
            {
                if (_tokens[i].IsLiteral)
                    _buffer[i] = _tokens[i].LiteralChar;
                else
                    _buffer[i] = '_';
            }

            // Raw character j goes to input cell j, and characters beyond the last cell are
            // ignored. A character the cell's validator refuses leaves '_' there while staying in
            // RawText. For example, mask "(00)" with RawText "5a" puts '5' in the first cell,
            // refuses 'a' in the second, and shows "(5_)".
            int slotsToFill = Math.Min(raw.Length, inputIndices.Count);
            for (int j = 0; j < slotsToFill; j++)
            {
                char ch = raw[j];
                int tokenIndex = inputIndices[j];
                var token = _tokens[tokenIndex];

                if (token.Validator == null || token.Validator(ch))
                    _buffer[tokenIndex] = ch;
                else
                    _buffer[tokenIndex] = '_';
            }

            // Строим строку для отображения из буфера
            string display = BuildDisplayTextFromBuffer();

            _isInternalUpdate = true;
            Text = display;
            _isInternalUpdate = false;
        }

        /// <summary>
        /// Собирает текст для показа из массива _buffer.
        /// Если HidePlaceholders == true, то плейсхолдеры "_" не показываются,
        /// а литералы выводятся только рядом с введённым контентом.
        /// </summary>
        private string BuildDisplayTextFromBuffer()
        {
            // In hidden mode every '_' cell is dropped, and a literal is kept when any filled cell
            // lies before or after it. So once one cell is filled, every literal appears, and with
            // no filled cell the result is empty. For example, mask "(00)-00" with RawText "5"
            // gives "(5)-".
            if (_buffer == null || _tokens.Count == 0)
                return string.Empty;

            if (!HidePlaceholders)
            {
                // полностью формируем строку по маске,
                // все "_" остаются видимыми
                return new string(_buffer);
            }

            // Режим HidePlaceholders == true
            var sb = new System.Text.StringBuilder();

            bool hasContentSoFar = false; // встретили ли мы уже реальный символ (не "_" и не литерал)

            for (int i = 0; i < _tokens.Count; i++)
            {
                var token = _tokens[i];

                if (token.IsLiteral)
                {
                    // Литерал показываем, если до него уже был введённый контент
                    // или после него есть хотя бы один контент
                    bool hadContentBefore = hasContentSoFar;
                    bool hasContentAfter = false;

                    for (int j = i + 1; j < _tokens.Count; j++)
                    {
                        if (!_tokens[j].IsLiteral && _buffer[j] != '_')
                        {
                            hasContentAfter = true;
                            break;
                        }
                    }

                    if (hadContentBefore || hasContentAfter)
                        sb.Append(token.LiteralChar);
                    // иначе — пропускаем висящие литералы
                }
                else
                {
                    char ch = _buffer[i];
                    if (ch != '_')
                    {
                        // реальный введённый символ
                        sb.Append(ch);
                        hasContentSoFar = true;
                    }
                }
            }

            return sb.ToString();
        }


        #endregion

        #region Валидация по типу "добавим в принципе ли такой символ"

        /// <summary>
        /// Returns true as soon as one input cell's validator accepts c. A mask made only of
        /// literals has no cells, so every character is refused.
        /// </summary>
        private bool IsCharAllowedAnywhere(char c)
        {
            foreach (var t in _tokens)
            {
                if (t.IsLiteral)
                    continue;

                if (t.Validator == null || t.Validator(c))
                    return true;
            }
            return false;
        }

        #endregion

        #region Валидаторы

        /// <summary>
        /// char.IsDigit accepts any Unicode decimal digit, not only '0' to '9'.
        /// </summary>
        private static bool IsDigit(char c) => char.IsDigit(c);

        private static bool IsLetter(char c) => char.IsLetter(c);

        private static bool IsAlphaNumeric(char c) => char.IsLetterOrDigit(c);

        private static bool IsDigitPlusMinus(char c) => char.IsDigit(c) || c == '+' || c == '-';

        /// <summary>
        /// Accepts any non-control character, including space and '_'.
        /// </summary>
        private static bool IsPrintable(char c) => !char.IsControl(c);

        #endregion
    }
}
