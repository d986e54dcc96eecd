/*
 * Request record to add a dino to a garage, with species, growth, gender, four string lists and a
 * reason.
 */
namespace Alvefen.Contracts;

public sealed record AddGarageDinoRequestDto(
    string Species,
    double Growth,
    string Gender,
    IReadOnlyList<string> Active,
    IReadOnlyList<string> Parent,
    IReadOnlyList<string> ElderA,
    IReadOnlyList<string> ElderB,
    string ElderType,
    string Reason);
