using System;

namespace MimeLin.Core
{
    /// <summary>
    /// One setting of a flag set (<see cref="DriverAidFlags"/>, <see cref="HandlingFlags"/>) as the
    /// diagnostics page shows it. The first of its steps is the default.
    /// </summary>
    public abstract class FlagKnob
    {
        private readonly string _caption;
        private readonly Func<float, string> _format;
        private readonly Action _changed;
        /// <summary>
        /// There must be at least one step, or Value fails. Index 0 is the default.
        /// </summary>
        private readonly float[] _steps;
        private int _index;

        /// <param name="changed">Raises the owning set's Changed event when the page steps the knob.</param>
        protected FlagKnob(string caption, Func<float, string> format, Action changed, float[] steps)
        {
            _caption = caption;
            _format = format;
            _changed = changed;
            _steps = steps;
        }

        /// <summary>The setting in force.</summary>
        public float Value => _steps[_index];

        /// <summary>True while the knob sits on its default step.</summary>
        public bool IsDefault => _index == 0;

        /// <summary>The caption and the setting in force, as a button shows it.</summary>
        public string Face => _caption + " " + _format(Value);

        /// <summary>Steps to the next setting, wrapping back to the default.</summary>
        public void Advance()
        {
            // Wraps around: with three steps, index 2 goes back to 0. The event is raised even
            // when there is a single step and nothing changes.
            _index = (_index + 1) % _steps.Length;
            _changed();
        }

        /// <summary>
        /// Moves the knob to <paramref name="value"/> when it is one of its
        /// steps. Returns whether the setting changed.
        /// </summary>
        internal bool Select(float value)
        {
            // Exact float match. With duplicate steps, the first one wins.
            for (int i = 0; i < _steps.Length; i++)
            {
                if (_steps[i] != value)
                {
                    continue;
                }

                // Select and Restore raise no event. Their callers raise one for the whole batch.
                if (_index == i)
                {
                    return false;
                }

                _index = i;
                return true;
            }

            return false;
        }

        /// <summary>Moves the knob back to its default step. Returns whether the setting changed.</summary>
        internal bool Restore()
        {
            if (_index == 0)
            {
                return false;
            }

            _index = 0;
            return true;
        }
    }
}
