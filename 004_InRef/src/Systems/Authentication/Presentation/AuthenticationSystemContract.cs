/*
 * The form field that failed login or sign-up validation; None means no field.
 */
namespace InRef.Systems.Authentication.Presentation;

public enum LoginValidationField
{
    None,
    Email,
    Password
}

public enum CreateAccountValidationField
{
    None,
    DisplayName,
    Email,
    Password,
    ConfirmPassword,
    InvitationCode,
    EulaAcceptance
}
