namespace UIRobotCore
{
    /// <summary>
    /// One MSAA step of a selector's "ctrl" chain.
    /// </summary>
    class ControlDescription
    {
        public object role;
        public string autoId;
        public string name;
        public string text;
        public int index;
    }
}
