/*
 * Maps the player's saved progress to a task key string: StrTaskCur reads the integer flag
 * mainquest from MPlayer.instance and returns one of the keys task_1 through task_109, consulting
 * extra flags for some stages. FIsCurrentSaveFinished decides the last stage, checking a permanent
 * per-save flag and setting it once the current waa id starts with credits. Stages that match no
 * case return null.
 */
using UnityEngine;

public static class ActivityHelper
{
    /// <summary>
    /// Equals the highest task number StrTaskCur can return, task_109.
    /// </summary>
    public const int TASK_COUNT = 109;

    /// <summary>
    /// Stage values are sparse (0, 5, 10 up to 660) and each must match exactly; a value between
    /// them, such as 7 or 999, falls through to null. Within a stage, sub-flags are checked in
    /// order and the first unmet one picks the key.
    /// </summary>
    public static string StrTaskCur()
    {
        int nQuest = MPlayer.instance.GetInt("mainquest", 0);
        switch (nQuest)
        {
            // Stage 0 has its own sub-progress in oco_gas: 1 and 2 give task_4 and task_5, and any
            // other nonzero value, negatives included, gives task_6. With oco_gas 0, leftdiner 0
            // gives task_1 and leftdiner 1 with oco_gasquest 0 gives task_2.
            case 0:
                int nOCOQuest = MPlayer.instance.GetInt("oco_gas", 0);
                switch (nOCOQuest)
                {
                    case 0:
                        if (MPlayer.instance.GetInt("leftdiner", 0) == 0)
                            return "task_1";
                        if (MPlayer.instance.GetInt("oco_gasquest", 0) == 0)
                            return "task_2";
                        return "task_3";
                    case 1:
                        return "task_4";
                    case 2:
                        return "task_5";
                    default:
                        return "task_6";
                }
            case 5:
                return "task_7";
            case 10:
                // A true hub_day0_waiting flag picks task_8 over task_9 for the same stage.
                if (MPlayer.instance.GetBool("hub_day0_waiting", false))
                    return "task_8";
                return "task_9";
            case 15:
                return "task_10";
            case 20:
                return "task_11";
            case 22:
                return "task_12";
            case 100:
                return "task_13";
            case 110:
                return "task_14";
            case 120:
                return "task_15";
            case 130:
                return "task_16";
            case 140:
                return "task_17";
            case 150:
                return "task_18";
            case 160:
                return "task_19";
            case 165:
                return "task_20";
            case 170:
                return "task_21";
            case 180:
                return "task_22";
            case 185:
                return "task_23";
            case 200:
                return "task_24";
            case 201:
                return "task_25";
            case 202:
                return "task_26";
            case 210:
                return "task_27";
            case 211:
                return "task_28";
            // The first of dam_intro and dam_feedguy still at 0 decides: intro 0 gives task_29,
            // intro done but feedguy 0 gives task_30, both done gives task_31.
            case 220:
                if (MPlayer.instance.GetInt("dam_intro", 0) == 0)
                    return "task_29";
                if (MPlayer.instance.GetInt("dam_feedguy", 0) == 0)
                    return "task_30";
                return "task_31";
            case 230:
                return "task_32";
            case 231:
                return "task_33";
            case 232:
                return "task_34";
            case 240:
                return "task_35";
            case 250:
                return "task_36";
            case 251:
                return "task_37";
            case 252:
                return "task_38";
            case 253:
                return "task_39";
            case 300:
                return "task_40";
            case 301:
                return "task_41";
            case 302:
                return "task_42";
            // Signatures are checked major, minor, elective: with major signed and minor not, the
            // result is task_44 whatever the elective flag holds; all three signed gives task_46.
            case 303:
                if (MPlayer.instance.GetInt("sit_major_signed", 0) == 0)
                    return "task_43";
                if (MPlayer.instance.GetInt("sit_minor_signed", 0) == 0)
                    return "task_44";
                if (MPlayer.instance.GetInt("sit_elective_signed", 0) == 0)
                    return "task_45";
                return "task_46";
            case 305:
                if (MPlayer.instance.GetInt("sit_librarythedean", 0) == 0)
                    return "task_47";
                return "task_48";
            case 310:
                return "task_49";
            case 320:
                return "task_50";
            case 321:
                return "task_51";
            case 330:
                return "task_52";
            case 400:
                return "task_53";
            case 401:
                return "task_54";
            case 420:
                return "task_55";
            case 440:
                return "task_56";
            case 460:
                return "task_57";
            case 465:
                return "task_58";
            case 470:
                return "task_59";
            case 471:
                return "task_60";
            case 475:
                return "task_61";
            case 480:
                return "task_62";
            case 485:
                return "task_63";
            case 486:
                return "task_64";
            case 490:
                if (MPlayer.instance.GetInt("gatorfortress_talkedc", 0) == 0)
                    return "task_65";
                return "task_66";
            case 496:
                return "task_67";
            case 497:
                return "task_68";
            case 500:
                return "task_69";
            case 501:
                return "task_70";
            case 510:
                return "task_71";
            case 520:
                return "task_72";
            case 550:
                return "task_73";
            case 560:
                return "task_74";
            case 590:
                return "task_75";
            case 595:
                return "task_76";
            case 600:
                return "task_77";
            case 605:
                return "task_78";
            // Stages 610, 611, 630, 631, 632 and 635 branch on the class flag: values 1 to 3 pick
            // one of three keys, so 610 with class 2 gives task_80. Class 0 or any other value
            // breaks out of the switch and the method returns null.
            case 610:
                int nGatorClass = MPlayer.instance.GetInt("class", 0);
                switch (nGatorClass)
                {
                    case 1:
                        return "task_79";
                    case 2:
                        return "task_80";
                    case 3:
                        return "task_81";
                }
                break;
            case 611:
                int nGatorClass2 = MPlayer.instance.GetInt("class", 0);
                switch (nGatorClass2)
                {
                    case 1:
                        return "task_82";
                    case 2:
                        return "task_83";
                    case 3:
                        return "task_84";
                }
                break;
            case 612:
                return "task_85";
            case 613:
                return "task_86";
            case 614:
                return "task_87";
            case 615:
                return "task_88";
            case 616:
                return "task_89";
            case 630:
                int nGatorClass3 = MPlayer.instance.GetInt("class", 0);
                switch (nGatorClass3)
                {
                    case 1:
                        return "task_90";
                    case 2:
                        return "task_91";
                    case 3:
                        return "task_92";
                }
                break;
            case 631:
                int nGatorClass4 = MPlayer.instance.GetInt("class", 0);
                switch (nGatorClass4)
                {
                    case 1:
                        return "task_93";
                    case 2:
                        return "task_94";
                    case 3:
                        return "task_95";
                }
                break;
            case 632:
                int nGatorClass5 = MPlayer.instance.GetInt("class", 0);
                switch (nGatorClass5)
                {
                    case 1:
                        return "task_96";
                    case 2:
                        return "task_97";
                    case 3:
                        return "task_98";
                }
                break;
            case 635:
                int nGatorClass6 = MPlayer.instance.GetInt("class", 0);
                switch (nGatorClass6)
                {
                    case 1:
                        return "task_99";
                    case 2:
                        return "task_100";
                    case 3:
                        return "task_101";
                }
                break;
            case 640:
                return "task_102";
            case 650:
                return "task_103";
            // A pillars_destroyed count of 0, 1 or 2 gives task_104 to task_106; any other count
            // breaks out and returns null.
            case 651:
                switch (MPlayer.instance.GetInt("pillars_destroyed", 0))
                {
                    case 0:
                        return "task_104";
                    case 1:
                        return "task_105";
                    case 2:
                        return "task_106";
                }
                break;
            case 655:
                return "task_107";
            // The final stage switches from task_108 to task_109 once the current save counts as
            // finished.
            case 660:
                if (!FIsCurrentSaveFinished())
                    return "task_108";
                return "task_109";
        }
        // Reached by unlisted stages and by class or pillar values outside the handled ranges, so
        // callers must handle a null key.
        return null;
    }

    /// <summary>
    /// The flag name is built from SavedGame.StrLastSaved(), so each save is tracked separately.
    /// Once the credits check writes the flag through MPermaflags, later calls return true from the
    /// first check even after the waa id changes.
    /// </summary>
    public static bool FIsCurrentSaveFinished()
    {
        string strFlag = "finished_" + SavedGame.StrLastSaved();
        if (MPermaflags.GetBool(strFlag))
            return true;

        // (this is a hack)
        if (Waa.instance != null && !string.IsNullOrEmpty(Waa.instance.waaid) && Waa.instance.waaid.StartsWith("credits"))
        {
            MPermaflags.SetBool(strFlag, true);
            return true;
        }
        return false;
    }
}
