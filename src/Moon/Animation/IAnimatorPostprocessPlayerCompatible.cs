/*
 * Describes something that can be attached to a MoonAnimator with a blend-in time and later
 * detached, either with a blend-out time or immediately, and reports whether it is active and
 * whether it is allowed.
 */
using Il2CppDummyDll;
using UnityEngine;

namespace Moon.Animation
{
    [Token(Token = "0x20000A4")]
    public interface IAnimatorPostprocessPlayerCompatible
    {
        [Token(Token = "0x17000131")]
        bool IsActive
        {
            [Token(Token = "0x6000428")]
            get;
        }

        [Token(Token = "0x17000132")]
        bool IsAllowed
        {
            [Token(Token = "0x6000429")]
            get;
        }

        /// <summary>
        /// Only this member receives the animator; the two removal methods below take none.
        /// </summary>
        [Token(Token = "0x600042A")]
        void AddToAnimator(MoonAnimator animator, float blendInDuration);

        [Token(Token = "0x600042B")]
        void RemoveFromAnimator(float blendOutDuration);

        /// <summary>
        /// Takes no duration, unlike RemoveFromAnimator.
        /// </summary>
        [Token(Token = "0x600042C")]
        void RemoveFromAnimatorImmediate();
    }
}
