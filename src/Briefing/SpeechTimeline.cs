using System.Collections.Generic;
using UnityEngine;

namespace GALMETO.Briefing
{
    /// <summary>One spoken line: the words, the pose the speaker holds while they hang, and who they are talking to.</summary>
    public readonly struct SpeechLine
    {
        public readonly string Text;
        public readonly Gesture Gesture;
        public readonly bool AtPlayer;
        /// <summary>
        /// Seconds added to this line's hold on top of the shared reading time.
        /// </summary>
        public readonly float ExtraHold;

        public SpeechLine(string text, Gesture gesture = Gesture.None, bool atPlayer = false, float extraHold = 0f)
        {
            Text = text;
            Gesture = gesture;
            AtPlayer = atPlayer;
            ExtraHold = extraHold;
        }
    }

    /// <summary>
    /// Plays out a fixed list of <see cref="SpeechLine"/>s: each one types
    /// itself in, holds for its reading time, and, when the user asks,
    /// either skips the typing or all the way to the next line.
    ///
    /// Pure logic - no Unity objects beyond <c>Mathf</c> - advanced by the
    /// caller with its own time step.
    /// </summary>
    public class SpeechTimeline
    {
        private readonly IReadOnlyList<SpeechLine> _lines;
        private readonly float _charsPerSecond;
        private readonly float _readHold;
        private float _time;

        public SpeechTimeline(IReadOnlyList<SpeechLine> lines, float charsPerSecond = 30f, float readHold = 1.6f)
        {
            _lines = lines;
            _charsPerSecond = charsPerSecond;
            _readHold = readHold;
        }

        public int Index { get; private set; }
        public int Count => _lines.Count;
        public bool IsFinished => Index >= _lines.Count;

        /// <summary>
        /// Past the end this is the default line, whose Text is null, so its callers check
        /// IsFinished first.
        /// </summary>
        public SpeechLine CurrentLine => IsFinished ? default : _lines[Index];

        /// <summary>Characters of the current line that have typed in so far.</summary>
        public int VisibleChars => IsFinished
            ? 0
            : Mathf.Min(CurrentLine.Text.Length, Mathf.FloorToInt(_time * _charsPerSecond));

        public bool IsTyping => !IsFinished && VisibleChars < CurrentLine.Text.Length;

        public string VisibleText => IsFinished ? "" : CurrentLine.Text.Substring(0, VisibleChars);

        public float TypingTime(int index) => _lines[index].Text.Length / _charsPerSecond;

        /// <summary>
        /// A line's full time: 60 characters at 30/s give 2 s of typing, plus 1.6 s of hold, plus
        /// its extra hold.
        /// </summary>
        public float Duration(int index) => TypingTime(index) + _readHold + _lines[index].ExtraHold;

        public void Advance(float dt)
        {
            if (IsFinished) return;
            _time += dt;
            // Any time left over past the duration is dropped: the next line starts at zero.
            if (_time >= Duration(Index)) NextLine();
        }

        /// <summary>Finish the current line if it is still typing, otherwise move on.</summary>
        public void SkipLine()
        {
            if (IsFinished) return;
            if (IsTyping)
            {
                // Jumping to the end of typing keeps the reading hold, so the line still stays up
                // before it moves on.
                _time = TypingTime(Index);
                return;
            }
            NextLine();
        }

        public void SkipAll()
        {
            // Lets IsFinished turn true at once, with the visible text empty.
            Index = _lines.Count;
            _time = 0f;
        }

        private void NextLine()
        {
            Index++;
            _time = 0f;
        }
    }
}
