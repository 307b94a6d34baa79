/*
 * Turns the change between two controller readings into at most one navigation command, or "" when
 * nothing was newly pressed.
 */
using System;

namespace FENDANIX
{
    // Translate a newly pressed controller input into a bounded UI command.
    public static class SocialPadNavigation
    {
        public static string Action(PadState current, PadState previous)
        {
            // A missing, disconnected or swapped controller gives no command, so a change of pad
            // type cannot look like a press.
            if (current == null || previous == null || !current.Connected || !previous.Connected || current.Kind != previous.Kind)
                return "";
            // ps4 and ps5 pads use buttons 1 and 2 for activate and back; others use 0 and 1.
            int activate = current.Kind == "ps4" || current.Kind == "ps5" ? 1 : 0;
            int back = current.Kind == "ps4" || current.Kind == "ps5" ? 2 : 1;
            if (current.Buttons[activate] && !previous.Buttons[activate]) return "activate";
            if (current.Buttons[back] && !previous.Buttons[back]) return "back";
            // Sticks count only when they cross ±0.6: LY moving from 0.5 to 0.7 gives "down",
            // while holding at 0.7 gives nothing.
            if ((current.Buttons[13] && !previous.Buttons[13]) || (current.LY > .6 && previous.LY <= .6)) return "down";
            if ((current.Buttons[12] && !previous.Buttons[12]) || (current.LY < -.6 && previous.LY >= -.6)) return "up";
            if ((current.Buttons[15] && !previous.Buttons[15]) || (current.LX > .6 && previous.LX <= .6)) return "next";
            if ((current.Buttons[14] && !previous.Buttons[14]) || (current.LX < -.6 && previous.LX >= -.6)) return "previous";
            return "";
        }
    }
}
