namespace PlasticPipe5.Codice.CM.Common
{
    /// <summary>
    /// Trigger event type.
    /// </summary>
    public enum EnumTriggerEventType : int
    {
        /// <summary>
        /// Called after the execution.
        /// </summary>
        after = 0,
        /// <summary>
        /// Called before an action is taken place.
        /// </summary>
        before
    };

    /// <summary>
    /// Trigger type.
    /// </summary>
    public enum EnumTriggerType : int
    {
        /// <summary>
        /// Called every time `plastic add` command is called.
        /// </summary>
        add = 0,
        /// <summary>
        /// Called every time `plastic checkin` command is called.
        /// </summary>
        checkin,
        /// <summary>
        /// Called every time `plastic checkout` command is called.
        /// </summary>
        checkout,
        /// <summary>
        /// Called every time `plastic workspace create` command is called.
        /// </summary>
        mkworkspace,
        /// <summary>
        /// Called every time `plastic workspace selector set` command is called.
        /// </summary>
        setselector,
        /// <summary>
        /// Called every time `plastic merge` command is called.
        /// </summary>
        merge,
        /// <summary>
        /// Called every time `plastic repository create` command is called.
        /// </summary>
        mkrep,
        /// <summary>
        /// Called every time `plastic repository delete` command is called.
        /// </summary>
        rmrep,
        /// <summary>
        /// Called every time `plastic branch create` command is called.
        /// </summary>
        mkbranch,
        /// <summary>
        /// Called every time `plastic label create` command is called.
        /// </summary>
        mklabel,
        /// <summary>
        /// Called every time `plastic attribute create` command is called.
        /// </summary>
        mkatt,
        /// <summary>
        /// Called every time `plastic review create` command is called.
        /// </summary>
        mkreview,
        /// <summary>
        /// Called every time `plastic review edit` command is called.
        /// </summary>
        editreview,
        /// <summary>
        /// Called every time `plastic workspace update` command is called.
        /// </summary>
        update,
        /// <summary>
        /// Called every time `plastic client checkout` command is called.
        /// </summary>
        clientcheckout,
        /// <summary>
        /// Called every time `plastic client checkin` command is called.
        /// </summary>
        clientcheckin,
        /// <summary>
        /// Called every time `plastic repository setacl` or `plastic workspace setacl` command is called.
        /// </summary>
        security,
        /// <summary>
        /// Called every time the object replication `pull` is done.
        /// </summary>
        replicationread,
        /// <summary>
        /// Called every time the object replication `push` is done.
        /// </summary>
        replicationwrite
    };
}
