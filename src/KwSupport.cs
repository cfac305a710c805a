/*
 * Declares an empty MonoBehaviour with no fields, messages or methods of its own.
 */
using UnityEngine;

namespace Broadside;

public sealed class KwSupport : MonoBehaviour
{
}
