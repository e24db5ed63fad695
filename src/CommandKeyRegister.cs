/*
 * Extends the Spyder register with a State, defaulting to Off, that notifies only on real changes
 * and is copied along with base fields.
 */
using Spyder.Client;

namespace SpyderPresetRecall
{
    public class CommandKeyRegister : Spyder.Client.Common.Register
    {
        public State State { get { return state; } set { if (state != value) { state = value; OnPropertyChanged("State"); } } }
        State state = State.Off;

        public CommandKeyRegister() : base() { }

        public CommandKeyRegister(Spyder.Client.Common.IRegister copyFrom) : this() { CopyFrom(copyFrom); }

        public override void CopyFrom(Spyder.Client.Common.IRegister copyFrom)
        {
            base.CopyFrom(copyFrom);
            // Sources that are not a CommandKeyRegister copy base fields only, leaving State as it
            // was.
            CommandKeyRegister rhs = copyFrom as CommandKeyRegister;
            if (rhs != null)
            {
                State = rhs.State;
            }
        }
    }
}
