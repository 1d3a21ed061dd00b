/*
 * Carries one face-recognition match: employee, name and confidence score.
 */
namespace SalonManagement.Services.Interfaces;

public sealed record FaceMatchResult(int EmployeeId, string FullName, double Confidence);
