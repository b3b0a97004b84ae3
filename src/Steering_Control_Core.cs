using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using ICSharpCode.SharpZipLib.Zip;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FentaTra
{
    /// <summary>
    /// Joystick is fixed at 2, so the stored value 1 has no name.
    /// </summary>
    public enum SteeringControl { Buttons, Joystick = 2 }
    public enum ThrottleControl { Fixed, Adjustable, Combined }
}
