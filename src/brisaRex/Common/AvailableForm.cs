using brisaRex.Utilities;

namespace brisaRex.Common
{
    /// <summary>
    /// Notice shown when an availability endpoint answers 0. testing is 1 when the updater runs in
    /// testing mode, so Main goes on to the update; otherwise closing the notice ends the program.
    /// </summary>
    public class AvailableForm : TechnicalDummyWorkForm
    {
        public int testing;

        public AvailableForm(string availableText)
            : base(availableText)
        {
            testing = CLIParser.TestingModeEnabled ? 1 : 0;
        }
    }
}
