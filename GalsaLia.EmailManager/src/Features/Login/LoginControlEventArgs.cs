/*
 * Carries a login dialog's result: whether OK was clicked, plus the entered username and password.
 */
using System;

namespace GalsaLia.EmailManager.Features.Login
{
    class LoginControlEventArgs
    {
        public bool OkClicked { get; set; }

        public String Username { get; set; }

        public String Password { get; set; }

    }
}
