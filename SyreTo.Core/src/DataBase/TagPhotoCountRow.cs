using Microsoft.EntityFrameworkCore;
using SyreTo.Core.Models;

namespace SyreTo.Core.DataBase;


/// <summary>
/// Фасонный рекорд для результатов агрегации.
/// </summary>
public sealed record TagPhotoCountRow(
    int TagId,
    string Name,
    TagType TagType,
    TagDesignation Designation,
    int PhotoCount);
