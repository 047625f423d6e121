using Rhino.Input.Custom;

namespace AlvoZo.Helpers.Input
{
    /// <summary>
    /// This interface helps manage the custom get option classes
    /// </summary>
    public interface ICustomOption
    {
        /// <summary>
        /// Registers the option on the getter; GetIndex should return the index that registration
        /// produced.
        /// </summary>
        void AddToHost(GetOption go);
        int GetIndex();
    }
}
