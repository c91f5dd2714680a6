/*
 * Declares the five states of a school fish. In Banc, Effrayer sets Fuite and skips Ferre, Ferrer
 * sets Ferre, SortirLaPrise removes the Ferre fish, and Curiosite turns only Croisiere or Effraye
 * into Curieux.
 */
using Intersect.Client.Framework.Database;
using Intersect.Client.Framework.Entities;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.Framework.Input;
using Intersect.Client.Framework.Maps;
using Intersect.Client.Maps;
using Intersect.Core;
using Intersect.Framework.Core;
using Intersect.GameObjects;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.Interface;
using Intersect.Client.Interface.Game;
using Intersect.Client.Interface.Menu;
using Intersect.Client.Interface.Shared;
using Intersect.Client.Items;
using Intersect.Client.Localization;
using Intersect.Client.Networking;
using Intersect.Client.Spells;
using Intersect.Config;
using Intersect.Enums;
using Intersect.Framework.Core.GameObjects.Events;
using Intersect.Framework.Core.GameObjects.Mapping;
using Intersect.Framework.Core.GameObjects.Maps;
using Intersect.Framework.Core.GameObjects.Resources;
using Intersect.Network;
using Microsoft.Extensions.Logging;
using static Intersect.Client.Entities.Recolte;

namespace Intersect.Client.Entities;

    public static partial class Recolte
    {
        private enum EtatPoisson
        {
            /// <summary>
            /// The value 0, so a newly built PoissonDuBanc starts in this state.
            /// </summary>
            Croisiere,
            Effraye,
            Fuite,
            Ferre,
            Curieux,
        }
    }
