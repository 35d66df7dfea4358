namespace Visualization.App.View.Controls
{
    /// <summary>
    /// The shape of the bullet of a <see cref="FlashableRadioButton"/>.
    /// </summary>
    internal enum RadioButtonBulletShape
    {
        Circle
    }
}
