using System;
using System.Diagnostics.CodeAnalysis;
using Cyriren.AI.OCR.FixDocuments;

namespace Cyriren.AI.OCR
{
    /// <summary>
    /// Внутренний паспорт Российской Федерации
    /// </summary>
    public record PassportRu : FixDocument
    {
        public string? LastName { get; init; }

        public string? FirstName { get; init; }

        public string? MiddleName { get; init; }

        public DateOnly? BirthDate { get; init; }

        /// <summary>
        /// Серия паспорта
        /// </summary>
        public string? Series { get; init; }

        /// <summary>
        /// Номер паспорта
        /// </summary>
        public string? Number { get; init; }

        public DateOnly? IssueDate { get; init; }

        /// <summary>
        /// Доработанный код подразделения кем выдан паспорт
        /// </summary>
        public string? Issuer { get; init; }

        /// <summary>
        /// Код подразделения кем выдан паспорт
        /// </summary>
        public string? IssuerCode { get; init; }
        
        public Gender? Gender { get; init; }
        
        public string? RegistrationAddress { get; init; }
    }
}
