/*
 * Holds the fixed combat tables: display-name lists, a table of four skills per element, and each
 * element's colour, health and move speed. Skills and Tint pick their row with (int)e, so the
 * order of their rows has to follow the integer values of Element. MaxHealth and Speed instead
 * compare against named Element values. Get is the clamped way to read one skill.
 */
using UnityEngine;

namespace ElementsCombat
{
    /// <summary>
    /// A value type, so a Skill read out of Catalog.Skills is a copy, and changing it does not
    /// alter the table.
    /// </summary>
    public struct Skill
    {
        public string name, description;
        public float cooldown, cost, damage, speed, radius;
        /// <summary>
        /// Kind defaults to 0. In the table, every kind 2 entry has speed 0, and kind 1 is used
        /// only by the second entry of each element.
        /// </summary>
        public int kind;
        public Skill(string n, string d, float cd, float c, float dmg, float s, float r, int k = 0)
        { name=n; description=d; cooldown=cd; cost=c; damage=dmg; speed=s; radius=r; kind=k; }
    }

    public static class Catalog
    {
        public static readonly string[] Maps = { "Arena del Cañón", "Arena Volcánica" };
        public static readonly string[] Modes = { "Todos contra todos", "Último en pie" };
        public static readonly string[] Difficulty = { "Aprendiz", "Normal", "Experto" };
        public static readonly string[] Names = { "Nara", "Bram", "Kael", "Sira" };
        public static readonly string[] Roles = { "Control y recuperación", "Impacto y resistencia", "Presión y quemadura", "Velocidad y desplazamiento" };

        /// <summary>
        /// The outer index is the element and the inner index is the slot 0–3. Every element lists
        /// exactly four skills, which is what Get's clamp to 3 relies on.
        /// </summary>
        public static readonly Skill[][] Skills =
        {
            new[] {// Agua
                new Skill("Marea", "Onda cercana que empuja y ralentiza.", 7, 25, 26, 0, 5, 2),
                new Skill("Corriente", "Triple abanico para cerrar una ruta.", 5, 20, 12, 19, .38f, 1),
                new Skill("Gota", "Proyectil rápido y económico.", .48f, 5, 14, 25, .25f),
                new Skill("Lanza de hielo", "Impacto pesado que ralentiza.", 2.8f, 18, 32, 21, .45f)
            },
            new[] {// Tierra
                new Skill("Ruptura", "Choque cercano con gran empuje.", 8, 28, 38, 0, 5.2f, 2),
                new Skill("Gravilla", "Tres fragmentos en abanico.", 5.5f, 22, 16, 17, .42f, 1),
                new Skill("Guijarro", "Piedra directa de corto ritmo.", .65f, 5, 18, 22, .32f),
                new Skill("Monolito", "Roca pesada de alto impacto.", 3.4f, 22, 44, 15, .65f)
            },
            new[] {// Fuego
                new Skill("Estallido", "Explosión corta que aplica quemadura.", 7, 26, 30, 0, 4.7f, 2),
                new Skill("Brasas", "Tres llamaradas para presionar.", 4.5f, 18, 13, 23, .35f, 1),
                new Skill("Chispa", "Disparo veloz que quema.", .4f, 5, 12, 28, .23f),
                new Skill("Cometa", "Bola de fuego pesada.", 2.5f, 20, 30, 23, .47f)
            },
            new[] {// Aire
                new Skill("Vendaval", "Onda expansiva con máximo empuje.", 6, 23, 22, 0, 6, 2),
                new Skill("Ráfagas", "Abanico rápido de viento.", 4, 17, 10, 28, .32f, 1),
                new Skill("Corte", "El proyectil más veloz.", .42f, 4, 11, 32, .27f),
                new Skill("Ciclón", "Golpe concentrado que desplaza.", 2.4f, 18, 26, 26, .5f)
            }
        };

        /// <summary>
        /// The index is not clamped, so an Element whose integer is outside 0–3 throws
        /// IndexOutOfRangeException here.
        /// </summary>
        public static Color Tint(Element e) => new[]
        {
            new Color(.24f,.61f,.79f), new Color(.49f,.52f,.29f),
            new Color(.87f,.31f,.13f), new Color(.66f,.79f,.68f)
        }[(int)e];

        public static float MaxHealth(Element e) => e == Element.Tierra ? 230 : e == Element.Aire ? 180 : 200;
        public static float Speed(Element e) => e == Element.Aire ? 7.2f : e == Element.Tierra ? 5.5f : 6.2f;
        /// <summary>
        /// Only the slot is clamped: Get(e, 7) returns slot 3 and Get(e, -2) returns slot 0, while
        /// an out-of-range element still throws.
        /// </summary>
        public static Skill Get(Element e, int i) => Skills[(int)e][Mathf.Clamp(i, 0, 3)];
    }
}
