using System;
using System.Collections.Generic;
using System.Linq;

namespace PelsaTor.Helpers
{
    public static class FIOHelper
    {
        /// <summary>
        /// Splits a three-or-more word name into surname, first name and patronymic; true only when
        /// exactly two non-patronymic words remain.
        /// </summary>
        public static bool TryParseFIO(string fullName, out string lastName, out string firstName, out string patronymic)
        {
            lastName = firstName = patronymic = null;
            if (string.IsNullOrWhiteSpace(fullName))
                return false;

            // Only spaces split the words; tabs or other whitespace stay inside a word.
            string[] parts = fullName.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3)
                return false;

            // Шаг 1: ищем отчество по окончаниям
            string foundPatronymic = null;
            // The short endings "ич" and "на" also match many ordinary names, which then count as
            // the patronymic.
            var patronymicEndings = new[] {
            "ович", "евич", "овна", "евна", "ич", "на", // славянское
            "івна", "ївна", "ович", "івна" // украинское
        };

            // Временный список слов, таких как имя и фамилия (без отчества)
            var nameCandidates = new List<string>();

            foreach (var part in parts)
            {
                string lower = part.ToLowerInvariant();
                if (patronymicEndings.Any(ending => lower.EndsWith(ending)))
                {
                    // With several matches the last matching word is taken as the patronymic.
                    if (foundPatronymic != null)
                        nameCandidates.Add(foundPatronymic);
                    foundPatronymic = part;
                    // Пропускаем это слово, не добавляем в nameCandidates
                    continue;
                }
                else
                {
                    nameCandidates.Add(part);
                }
            }

            // Если не нашли отчество по окончанию, пробуем считать последнее слово отчеством
            if (foundPatronymic == null && parts.Length == 3)
            {
                // Fallback for exactly three words: the third word is taken as the patronymic.
                foundPatronymic = parts[2];
                nameCandidates = new List<string> { parts[0], parts[1] };
            }

            // Теперь в nameCandidates должно быть два слова (фамилия и имя в произвольном порядке)
            if (nameCandidates.Count == 2)
            {
                string candidate1 = nameCandidates[0];
                string candidate2 = nameCandidates[1];

                // Если одно слово короче другого, то короче - имя
                if (candidate1.Length < candidate2.Length)
                {
                    firstName = candidate1;
                    lastName = candidate2;
                }
                else if (candidate1.Length > candidate2.Length)
                {
                    firstName = candidate2;
                    lastName = candidate1;
                }
                else
                {
                    // Одинаковой длины, попробуем различить по типичным окончаниям фамилий
                    // Окончания фамилий (мужские/женские) — можете расширить список
                    var surnameEndings = new[] { "ов", "ев", "ин", "ский", "цкий", "ой", "их", "ых", "ко", "енко", "ук", "юк" };

                    bool candidate1IsSurname = surnameEndings.Any(ending => candidate1.ToLowerInvariant().EndsWith(ending));
                    bool candidate2IsSurname = surnameEndings.Any(ending => candidate2.ToLowerInvariant().EndsWith(ending));

                    if (candidate1IsSurname && !candidate2IsSurname)
                    {
                        lastName = candidate1;
                        firstName = candidate2;
                    }
                    else if (candidate2IsSurname && !candidate1IsSurname)
                    {
                        lastName = candidate2;
                        firstName = candidate1;
                    }
                    else
                    {
                        // Если неопределенно — возьмём по порядку слов в строке (первое слово = фамилия, второе = имя)
                        lastName = candidate1;
                        firstName = candidate2;
                    }
                }

                patronymic = foundPatronymic;
                return true;
            }

            return false;
        }
    }
}
