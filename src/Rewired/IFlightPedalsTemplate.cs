namespace Rewired {

    /// <summary>
    /// Both pedals and the slide are read as axes rather than buttons, so each reports a range of
    /// values.
    /// </summary>
    public interface IFlightPedalsTemplate : IControllerTemplate {
    
        /// <summary>
        /// Left Pedal
        /// </summary>
        IControllerTemplateAxis leftPedal { get; }
    
        /// <summary>
        /// Right Pedal
        /// </summary>
        IControllerTemplateAxis rightPedal { get; }
    
        /// <summary>
        /// Slide Throttle
        /// </summary>
        IControllerTemplateAxis slide { get; }
    }
}
