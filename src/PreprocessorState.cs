namespace Compilers
{
    public class PreprocessorState
    {
        public MessageCollector Messages;

        public PreprocessorState(MessageCollector Messages)
        {
            this.Messages = Messages;
        }

        public Macro GetMacro(string Name)
        {
            return null;
        }

        public bool CheckConditions()
        {
            return true;
        }
    }
}
