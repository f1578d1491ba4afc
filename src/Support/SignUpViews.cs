namespace FenveTro.Android.Support
{
    /// <summary>
    /// Names the screens of the sign-in and sign-up flow; Empty stands for no screen.
    /// </summary>
    public enum SignUpViews
    {
        /// <summary>
        /// dummy value, does not correspond to a SignUp Scene.
        /// </summary>
        Empty,
        /// <summary>
        /// the dashboard scene.
        /// </summary>
        DashBoard,
        /// <summary>
        /// the login scene. Entry-point to the SignIn/SignUp flow.
        /// </summary>
        Login,
        /// <summary>
        /// the first step in the SignUp flow. create a login by entering email+password of the new user.
        /// </summary>
        Step1,
        /// <summary>
        /// the second step in the SignUp flow. Enter preferences to remain informed about Programs and such.
        /// </summary>
        Step2,
        /// <summary>
        /// webview showing the FenveTro privacy policy.
        /// </summary>
        PrivacyPolicy,
        /// <summary>
        /// webview showing the FenveTro Terms of Use.
        /// </summary>
        TermsOfUser,
        /// <summary>
        /// scene asking for birthday on user's profile
        /// </summary>
        Birthday,
        /// <summary>
        /// scene asking for height on user's profile.
        /// </summary>
        Height,
        /// <summary>
        /// scene asking for weight on user's profile.
        /// </summary>
        Weight,
        /// <summary>
        /// scene asking for gender on user's profile.
        /// </summary>
        Gender,
        /// <summary>
        /// scene asking for referral source on user's profile.
        /// </summary>
        ReferralSource,
        /// <summary>
        /// scene asking for program an user wants to do.
        /// </summary>
        Program,
        /// <summary>
        /// scene allowing the user to start a 30-day trial.
        /// </summary>
        Subscription
    }
}
