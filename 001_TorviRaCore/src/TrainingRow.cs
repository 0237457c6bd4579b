namespace TorviRa.Core;

// One row read from a training course file.
public sealed record TrainingRow(
    string Code,
    string Name,
    int Group,
    string State,
    string Limits,
    string Course,
    string CoursePath);
