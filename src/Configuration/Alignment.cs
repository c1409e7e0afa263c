namespace Configuration;

/// <summary>Sensor source; the value is the index of the sensor dialog's source list.</summary>
public enum Alignment
{
    Left = 0,     // built-in simulator
    Center = 1,   // SCIP2 over Ethernet
    Right = 2,    // SCIP2 over a serial port
}
